// Replacement for the Extreme.Mathematics library (not served here): dense vectors of doubles
// with the factory methods and the convolution that the signal-processing and fitting code call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Extreme.Mathematics.LinearAlgebra;

namespace Extreme.Mathematics
{
    /// <summary>A vector of doubles; the factory methods hand out dense vectors.</summary>
    public abstract class Vector : IList<double>
    {
        public abstract int Length { get; }

        public abstract double this[int index] { get; set; }

        public int Count => Length;

        public bool IsReadOnly => false;

        public static DenseVector Create(params double[] values)
        {
            return new DenseVector((double[])values.Clone());
        }

        public static DenseVector Create(IList<double> values)
        {
            return new DenseVector(values.ToArray());
        }

        public static DenseVector CreateConstant(int length, double value)
        {
            return new DenseVector(Enumerable.Repeat(value, length).ToArray());
        }

        /// <summary>Full linear convolution: length a + b - 1, c[k] = sum over i of a[i] * b[k - i].</summary>
        public static DenseVector Convolution(Vector a, Vector b)
        {
            if (a.Length == 0 || b.Length == 0)
                return new DenseVector(new double[0]);
            var result = new double[a.Length + b.Length - 1];
            for (var i = 0; i < a.Length; i++)
                for (var j = 0; j < b.Length; j++)
                    result[i + j] += a[i] * b[j];
            return new DenseVector(result);
        }

        /// <summary>Multiplies every component by factor and returns this vector.</summary>
        public Vector MultiplyInPlace(double factor)
        {
            for (var i = 0; i < Length; i++)
                this[i] *= factor;
            return this;
        }

        internal double[] ToArray()
        {
            var result = new double[Length];
            CopyTo(result, 0);
            return result;
        }

        public static implicit operator Vector(double[] values)
        {
            return values == null ? null : new DenseVector(values);
        }

        public IEnumerator<double> GetEnumerator()
        {
            for (var i = 0; i < Length; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int IndexOf(double item)
        {
            for (var i = 0; i < Length; i++)
                if (this[i].Equals(item))
                    return i;
            return -1;
        }

        public bool Contains(double item) => IndexOf(item) >= 0;

        public void CopyTo(double[] array, int arrayIndex)
        {
            for (var i = 0; i < Length; i++)
                array[arrayIndex + i] = this[i];
        }

        void IList<double>.Insert(int index, double item) => throw new NotSupportedException("A vector has a fixed length.");
        void IList<double>.RemoveAt(int index) => throw new NotSupportedException("A vector has a fixed length.");
        void ICollection<double>.Add(double item) => throw new NotSupportedException("A vector has a fixed length.");
        void ICollection<double>.Clear() => throw new NotSupportedException("A vector has a fixed length.");
        bool ICollection<double>.Remove(double item) => throw new NotSupportedException("A vector has a fixed length.");
    }
}

namespace Extreme.Mathematics.LinearAlgebra
{
    /// <summary>A vector whose components are held in one array.</summary>
    public class DenseVector : Vector
    {
        internal readonly double[] Values;

        internal DenseVector(int length) : this(new double[length])
        {
        }

        internal DenseVector(double[] values)
        {
            Values = values;
        }

        public override int Length => Values.Length;

        public override double this[int index]
        {
            get => Values[index];
            set => Values[index] = value;
        }
    }
}
