using System.Collections.Generic;
using System.Linq;

namespace SytaVel.Util.SampleData.SciChart
{
    /// <summary>
    /// A list of XYPoint used as a data series
    /// </summary>
    public class DoubleSeries : List<XYPoint>
    {
        public DoubleSeries() { }
        /// <summary>
        /// Presizes the list so adding count points does not grow it again.
        /// </summary>
        public DoubleSeries(int capacity) : base(capacity) { }

        /// <summary>
        /// Returns an array of X data
        /// </summary>
        public IList<double> XData
        {
            // Builds a new array on every read, so edits to the result never reach the series and
            // repeated reads cost a copy each.
            get { return this.Select(x => x.X).ToArray(); }
        }

        /// <summary>
        /// Returns an array of Y data
        /// </summary>
        public IList<double> YData
        {
            get { return this.Select(x => x.Y).ToArray(); }
        }
    }
}
