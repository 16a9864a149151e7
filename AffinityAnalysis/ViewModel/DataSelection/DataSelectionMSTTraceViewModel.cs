using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Expose the view model to the data selection chart for a MST curve
    /// </summary>
    public class DataSelectionMSTTraceViewModel : INTRenderableSeriesViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSelectionMSTTraceViewModel"/> class.
        /// </summary>
        public DataSelectionMSTTraceViewModel(XyDataSeries<double, double> normalizedDataSeries)
        {
            DataSeries = normalizedDataSeries;
        }

        public IDataSeries DataSeries { get; private set; }

        /// <summary>
        /// MST traces use the fast line type, unlike the plain line used by the fluorescence and
        /// dose-response series.
        /// </summary>
        public RenderableSeriesType RenderableSeriesType { get { return RenderableSeriesType.FastLine; } }

        public string XAxisID { get { return "DefaultAxisId"; } }

        public string YAxisID { get { return "DefaultAxisId"; } }
    }
}
