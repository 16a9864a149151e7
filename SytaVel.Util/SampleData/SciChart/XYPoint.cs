/*
 * Holds one chart point as a mutable X and Y pair.
 */
namespace SytaVel.Util.SampleData.SciChart
{
    public class XYPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
