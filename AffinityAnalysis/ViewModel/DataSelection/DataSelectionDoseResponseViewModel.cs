using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Expose the view model to the data selection chart for dose response curves.
    /// </summary>
    public class DataSelectionDoseResponseViewModel : INTRenderableSeriesViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSelectionDoseResponseViewModel"/> class.
        /// </summary>
        public DataSelectionDoseResponseViewModel(XyDataSeries<double, double> dataSerie)
        {
            DataSeries = dataSerie;
        }

        public IDataSeries DataSeries { get; private set; }

        /// <summary>
        /// Dose-response curves are drawn as plain lines on the same default axes as the other
        /// selection series.
        /// </summary>
        public RenderableSeriesType RenderableSeriesType { get { return RenderableSeriesType.FastLine; } }

        /// <summary>
        /// Gets ID of the x-axis to bind to. In case of dose reponse
        /// </summary>
        public string XAxisID { get { return "DefaultAxisId"; } }

        /// <summary>
        /// Gets ID of the y-axis to bind to
        /// </summary>
        public string YAxisID { get { return "DefaultAxisId"; } }
    }
}
