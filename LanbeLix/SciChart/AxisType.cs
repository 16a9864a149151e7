/*
 * Axis scale kinds; Unknown covers axes that fit none of the other kinds.
 */
namespace LanbeLix.SciChart
{
    public enum AxisType
    {
        Numeric,
        Logarithmic,
        TimeSpan,
        Unknown
    }
}
