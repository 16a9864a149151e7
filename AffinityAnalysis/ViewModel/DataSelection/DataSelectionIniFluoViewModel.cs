using LanbeLix.SciChart;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Expose the view model to the data selection chart for the initial fluorescence curve
    /// </summary>
    public class DataSelectionIniFluoViewModel : INTRenderableSeriesViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataSelectionIniFluoViewModel"/> class.
        /// </summary>
        /// <param name="dataSerie">The data serie.</param>
        public DataSelectionIniFluoViewModel(XyDataSeries<double, double> dataSerie)
        {
            DataSeries = dataSerie;
        }
        
        /// <summary>
        /// All of these series view models bind to the axis id "DefaultAxisId", which has to match
        /// the AxisID of XAxisViewModel.
        /// </summary>
        public IDataSeries DataSeries { get; private set; }
        public RenderableSeriesType RenderableSeriesType { get { return RenderableSeriesType.FastLine; } }
        public string XAxisID { get { return "DefaultAxisId"; } } 
        public string YAxisID { get { return "DefaultAxisId"; } }
    }
}
