/*
 * Holds sampled points as lists of float tuples, either T with F or X, Y, Z with F, and turns them
 * into flat byte arrays and back through IBlobable. Points can be added one at a time, from
 * parallel value sequences or from another list, and the column properties give lazy views of one
 * coordinate. The blob form stores the floats of each point in order with no header, so the number
 * of points is recovered from the byte count alone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PririVik.Renletia.DataModel.Types {
	/// <summary>
	/// Point with public mutable fields; lists that share a point see each other's changes.
	/// </summary>
	public class TfPoint<Ttype, Ftype> {
		public Ttype T;
		public Ftype F;

		public TfPoint(Ttype t, Ftype f) {
			T = t;
			F = f;
		}
	}

	/// <summary>
	/// Coordinates are read-only after construction, unlike TfPoint.
	/// </summary>
	public class XyzfPoint<TX, TY, TZ, TF> {
		public TX X { get; private set; }
		public TY Y { get; private set; }
		public TZ Z { get; private set; }
		public TF F { get; private set; }

		public XyzfPoint(TX x, TY y, TZ z, TF f) {
			X = x;
			Y = y;
			Z = z;
			F = f;
		}

		override public string ToString() {
			return string.Format("[{0}, {1}, {2}, {3}]", X, Y, Z, F);
		}
	}

	public class ListOfTfSingles : List<TfPoint<float, float>>, IBlobable {
		/// <summary>
		/// Lazy view: the list is read when this is enumerated, so later changes show up.
		/// </summary>
		public IEnumerable<float> TValues {
			get {
				return this.Select((TfPoint<float, float> p) => { return p.T; });
			}
		}
		public IEnumerable<float> FValues {
			get {
				return this.Select((TfPoint<float, float> p) => { return p.F; });
			}
		}
		public void Append(float tValue, float fValue) {
			Add(new TfPoint<float, float>(tValue, fValue));
		}
		/// <summary>
		/// Both sequences are copied to arrays first. Trace.Assert reports unequal lengths, and if
		/// execution continues the loop runs to the length of tValues, throwing
		/// IndexOutOfRangeException when fValues is shorter and dropping the extras when it is
		/// longer.
		/// </summary>
		public void Append(IEnumerable<float> tValues, IEnumerable<float> fValues) {
			var tArr = tValues.ToArray();
			var fArr = fValues.ToArray();
			System.Diagnostics.Trace.Assert(tArr.Length == fArr.Length);
			for (int i = 0; i < tArr.Length; ++i) {
				Append(tArr[i], fArr[i]);
			}
		}
		/// <summary>
		/// Adds the same point objects, not copies.
		/// </summary>
		public void Append(ListOfTfSingles list) {
			AddRange(list);
		}

		public ListOfTfSingles() {
		}

		public ListOfTfSingles(IEnumerable<float> tValues, IEnumerable<float> fValues) {
			Append(tValues, fValues);
		}
		public ListOfTfSingles(IEnumerable<TfPoint<float, float>> enumerableOfTfsingles) {
			AddRange(enumerableOfTfsingles);
		}
		/// <summary>
		/// Unlike the other constructors, this one makes new point objects, so edits to one list do
		/// not reach the other.
		/// </summary>
		public ListOfTfSingles(ListOfTfSingles other) {
			AddRange(other.Select((TfPoint<float, float> i) => { return new TfPoint<float, float>(i.T, i.F); }));
		}

		/// <summary>
		/// Writes T then F for each point as 4-byte floats, 8 bytes per point, so three points give
		/// a 24-byte array. Explicit implementation, so it is reached only through an IBlobable
		/// reference.
		/// </summary>
		byte[] IBlobable.ToBlob() {
			MemoryStream ms = new MemoryStream(Count * 2 * sizeof(float));
			BinaryWriter bw = new BinaryWriter(ms);
			foreach (TfPoint<float, float> it in this) {
				bw.Write(it.T);
				bw.Write(it.F);
			}

			return ms.ToArray();
		}
		void IBlobable.FromBlob(byte[] blobBytes) {
			Clear();
			// Capacity is the count of whole points: a 20-byte blob gives 2 points, and the loop
			// below leaves its last 4 bytes unread.
			Capacity = blobBytes.Length / sizeof(float) / 2;
			MemoryStream ms = new MemoryStream(blobBytes);
			BinaryReader br = new BinaryReader(ms);
			while (ms.Length - ms.Position >= 2 * sizeof(float)) {
				float t = br.ReadSingle();
				float f = br.ReadSingle();
				Append(t, f);
			}
		}
	}
    public class ListOfXyzfSingles : List<XyzfPoint<float, float, float, float>>, IBlobable {
        public IEnumerable<float> XValues {
            get {
                return this.Select((XyzfPoint<float, float, float, float> p) => { return p.X; });
            }
        }
        public IEnumerable<float> YValues {
            get {
                return this.Select((XyzfPoint<float, float, float, float> p) => { return p.Y; });
            }
        }
        public IEnumerable<float> ZValues {
            get {
                return this.Select((XyzfPoint<float, float, float, float> p) => { return p.Z; });
            }
        }
        public IEnumerable<float> FValues {
            get {
                return this.Select((XyzfPoint<float, float, float, float> p) => { return p.F; });
            }
        }
        public void Append(float xValue, float yValue, float zValue, float fValue) {
            Add(new XyzfPoint<float, float, float, float>(xValue, yValue, zValue, fValue));
        }
        /// <summary>
        /// Every sequence is checked against xValues, whose length drives the loop. If the asserts
        /// do not stop execution, a shorter sequence throws and a longer one is cut off.
        /// </summary>
        public void Append(IEnumerable<float> xValues, IEnumerable<float> yValues, IEnumerable<float> zValues, IEnumerable<float> fValues) {
            var xArr = xValues.ToArray();
            var yArr = yValues.ToArray();
            var zArr = zValues.ToArray();
            var fArr = fValues.ToArray();
            System.Diagnostics.Trace.Assert(xArr.Length == yArr.Length);
            System.Diagnostics.Trace.Assert(xArr.Length == zArr.Length);
            System.Diagnostics.Trace.Assert(xArr.Length == fArr.Length);
            for (int i = 0; i < xArr.Length; ++i) {
                Append(xArr[i], yArr[i], zArr[i], fArr[i]);
            }
        }
        public void Append(ListOfXyzfSingles list) {
            AddRange(list);
        }

        public ListOfXyzfSingles() {
        }
        public ListOfXyzfSingles(IEnumerable<float> xValues, IEnumerable<float> yValues, IEnumerable<float> zValues, IEnumerable<float> fValues) {
            Append(xValues, yValues, zValues, fValues);
        }
        public ListOfXyzfSingles(IEnumerable<XyzfPoint<float, float, float, float>> enumerableOfXyzfSingles) {
            AddRange(enumerableOfXyzfSingles);
        }

        /// <summary>
        /// Each point takes 16 bytes in X, Y, Z, F order, matching the read order in FromBlob.
        /// </summary>
        byte[] IBlobable.ToBlob() {
            MemoryStream ms = new MemoryStream(Count * 4 * sizeof(float));
            BinaryWriter bw = new BinaryWriter(ms);
            foreach (XyzfPoint<float, float, float, float> it in this) {
                bw.Write(it.X);
                bw.Write(it.Y);
                bw.Write(it.Z);
                bw.Write(it.F);
            }

            return ms.ToArray();
        }
        void IBlobable.FromBlob(byte[] blobBytes) {
            Clear();
            Capacity = blobBytes.Length / sizeof(float) / 4;
            MemoryStream ms = new MemoryStream(blobBytes);
            BinaryReader br = new BinaryReader(ms);
            // Only whole 16-byte records are read, so a 35-byte blob yields 2 points and ignores 3
            // bytes.
            while (ms.Length - ms.Position >= 4 * sizeof(float)) {
                float x = br.ReadSingle();
                float y = br.ReadSingle();
                float z = br.ReadSingle();
                float f = br.ReadSingle();
                Append(x, y, z, f);
            }
        }
    }
}
