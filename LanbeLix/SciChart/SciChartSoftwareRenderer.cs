/*
 * Choice between speed-oriented and quality-oriented software chart rendering.
 */
namespace LanbeLix.SciChart
{
    public enum SciChartSoftwareRenderer
    {
        HighSpeed, HighQuality
    }
}
