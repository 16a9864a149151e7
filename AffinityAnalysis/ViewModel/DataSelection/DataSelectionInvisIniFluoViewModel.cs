using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Expose the view model to the data selection chart for the invisible initial fluorescence curve
    /// </summary>
    public class DataSelectionInvisIniFluoViewModel : INTRenderableSeriesViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSelectionInvisIniFluoViewModel"/> class.
        /// </summary>
        /// <param name="dataSerie">The data serie.</param>
        public DataSelectionInvisIniFluoViewModel(XyDataSeries<double, double> dataSerie)
        {
            // The series is kept only to take part in the chart; the style selector gives this
            // type its own invisible style.
            DataSeries = dataSerie;
        }
        
        /// <summary>
        /// Gets the hit picking radius.
        /// </summary>
        public int HitPickingRadius { get { return 1; } }

        /// <summary>
        /// Gets the data series that contains the raw data.
        /// </summary>
        public IDataSeries DataSeries { get; private set; }

        /// <summary>
        /// Gets the type of the renderable series.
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
