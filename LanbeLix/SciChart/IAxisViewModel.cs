/*
 * Contract identifying a chart axis by ID, primary flag and scale kind.
 */
namespace LanbeLix.SciChart
{
    public interface IAxisViewModel
    {
        string AxisID { get; }
        bool IsPrimaryAxis { get; }
        AxisType AxisType { get;}
    }
}
