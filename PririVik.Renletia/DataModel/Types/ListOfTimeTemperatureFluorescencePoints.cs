/*
 * Holds a time series of (time, temperature, fluorescence) samples as a list of point objects and
 * converts it to and from a flat byte blob. Points can be added one at a time, from three parallel
 * value sequences or from another list. The IBlobable implementation writes each point as three
 * 4-byte floats in that order, and FromBlob replaces the contents by reading the same layout back.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace PririVik.Renletia.DataModel.Types
{
    /// <summary>
    /// A mutable class, so a point held by two lists is shared, and changing it in one list shows
    /// in the other.
    /// </summary>
    public class TimeTemperatureFluorescencePoint
    {
        public float Time;
        public float Temperature;
        public float Fluorescence;

        public TimeTemperatureFluorescencePoint(float time, float temperature, float fluorescence)
        {
            Time = time;
            Temperature = temperature;
            Fluorescence = fluorescence;
        }
    }

    public class ListOfTimeTemperatureFluorescencePoints : List<TimeTemperatureFluorescencePoint>, IBlobable
    {
        /// <summary>
        /// Lazy projections: each enumeration reads the current contents, and changing the list
        /// while enumerating throws.
        /// </summary>
        public IEnumerable<float> TimeValues { get { return this.Select(p => p.Time); } }
        public IEnumerable<float> TemperatureValues { get { return this.Select(p => p.Temperature); } }
        public IEnumerable<float> FluorescenceValues { get { return this.Select(p => p.Fluorescence); } }


        public void Append(float time, float temperature, float fluorescence)
        {
            this.Add(new TimeTemperatureFluorescencePoint(time, temperature, fluorescence));
        }

        public void Append(IEnumerable<float> timeValues, IEnumerable<float> temperatureValues, IEnumerable<float> fluorescenceValues)
        {
            var timeArr = timeValues.ToArray();
            var tempArr = temperatureValues.ToArray();
            var fluoArr = fluorescenceValues.ToArray();
            // The loop runs over the fluorescence count, so only these asserts check that the time
            // and temperature arrays have the same length.
            Trace.Assert(fluoArr.Length == timeArr.Length);
            Trace.Assert(fluoArr.Length == tempArr.Length);
            for (int i = 0; i < fluoArr.Length; ++i)
                Append(timeArr[i], tempArr[i], fluoArr[i]);
        }

        /// <summary>
        /// Adds the same point objects, not copies; use the copy constructor when the lists must
        /// stay independent.
        /// </summary>
        public void Append(ListOfTimeTemperatureFluorescencePoints list)
        {
            this.AddRange(list);
        }

        public ListOfTimeTemperatureFluorescencePoints()
        {

        }

        public ListOfTimeTemperatureFluorescencePoints(IEnumerable<float> timeValues, IEnumerable<float> temperatureValues, IEnumerable<float> fluorescenceValues)
        {
            Append(timeValues, temperatureValues, fluorescenceValues);
        }

        public ListOfTimeTemperatureFluorescencePoints(IEnumerable<TimeTemperatureFluorescencePoint> enumerableOfFluoTimeTempPoints)
        {
            this.AddRange(enumerableOfFluoTimeTempPoints);
        }

        /// <summary>
        /// Makes a deep copy with new point objects, so later changes to either list's points do
        /// not affect the other.
        /// </summary>
        public ListOfTimeTemperatureFluorescencePoints(ListOfTimeTemperatureFluorescencePoints other)
        {
            this.AddRange(other.Select(pt => new TimeTemperatureFluorescencePoint(pt.Time, pt.Temperature, pt.Fluorescence)));
        }

        #region IBlobable interface

        byte[] IBlobable.ToBlob()
        {
            // Each point takes 12 bytes, so 10 points give a 120-byte blob; ToArray returns only
            // the bytes written, whatever the initial capacity.
            var ms = new MemoryStream(Count * 3 * sizeof(float));
            var br = new BinaryWriter(ms);
            foreach (var pt in this)
            {
                br.Write(pt.Time);
                br.Write(pt.Temperature);
                br.Write(pt.Fluorescence);
            }
            return ms.ToArray();
        }

        void IBlobable.FromBlob(byte[] blobBytes)
        {
            Clear();
            // Integer division, so a 125-byte blob reserves room for 10 points.
            Capacity = (blobBytes.Length / (3 * sizeof(float)));
            var ms = new MemoryStream(blobBytes);
            var br = new BinaryReader(ms);
            // Reads whole 12-byte records only; trailing bytes that do not fill a record, such as
            // the last 5 of 125, are ignored.
            while (ms.Length - ms.Position >= (3 * 4))
            {
                var time = br.ReadSingle();
                var temperature = br.ReadSingle();
                var fluorescence = br.ReadSingle();
                this.Append(time, temperature, fluorescence);
            }
        }

        #endregion
    }
}
