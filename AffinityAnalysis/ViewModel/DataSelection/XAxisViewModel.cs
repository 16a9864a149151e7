using LanbeLix.SciChart;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Exposes a view model for the x-axis of the data selection
    /// </summary>
    public class XAxisViewModel : IAxisViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XAxisViewModel"/> class.
        /// </summary>
        public XAxisViewModel(AxisType axisType)
        {
            AxisType = axisType;
            // Every axis built here is primary and keeps the default grid index 0 and a null
            // title.
            IsPrimaryAxis = true;
        }

        /// <summary>
        /// Gets the id of the axis
        /// </summary>
        public string AxisID { get { return "DefaultAxisId"; } }

        /// <summary>
        /// Gets the axis title
        /// </summary>
        public string AxisTitle { get; private set; }

        /// <summary>
        /// Index of grid within SciChartSurface in which this axis will be rendered
        /// </summary>
        public int AxisGridIndex { get; private set; }

        /// <summary>
        /// Whether this should be a primary axis
        /// </summary>
        public bool IsPrimaryAxis { get; private set; }

        /// <summary>
        /// The type of the axis
        /// </summary>
        /// <remarks>
        /// Only normalized x-axis make sense
        /// </remarks>
        public AxisType AxisType { get; private set; }
    }
}
