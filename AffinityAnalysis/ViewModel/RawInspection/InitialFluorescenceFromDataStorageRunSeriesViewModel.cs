/*
 * Supplies a fast-line MST series view model and an XY data series whose per-point Y minimum is
 * zero, so any Y range built from those minimums includes zero.
 */
using AffinityAnalysis.ViewModel.Charts;
using LanveRo.Model;
using SciChart.Charting.Model.DataSeries;
using SC = SciChart.Charting.Visuals.RenderableSeries;
using LanbeLix.SciChart;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    public class XyDataSeries_YRangeWithZero : XyDataSeries<double, double>
    {
        /// <summary>
        /// Ignores existingYMin, so even all-positive data such as 5 to 9 still reports 0.
        /// </summary>
        public override double GetYMinAt(int index, double existingYMin)
        {
            return 0; // always 0
        }
    }

    public class InitialFluorescenceFromDataStorageRunSeriesViewModel : AnalysisRenderableSeriesViewModel<MSTModel>
    {
        public InitialFluorescenceFromDataStorageRunSeriesViewModel(IDataSeries dataSeries, MSTModel model)
            : base(dataSeries, model, RenderableSeriesType.FastLine)
        { }
    }
}
