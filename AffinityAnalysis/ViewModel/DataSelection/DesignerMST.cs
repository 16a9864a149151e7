namespace AffinityAnalysis.ViewModel.DataSelection
{
	using System.Linq;
	using System.Threading.Tasks;
    using AffinityAnalysis.Framework;
    using LanveRo.Model;
    using BrinoZo;
    using PririVik.Renletia.DataModel.Types;
    using SciChart.Charting.Model.DataSeries;

    /// <summary>
    /// Implementation of <see cref="IMSTDataSelectionViewModel"/> to use in Blend designer.
    /// </summary>
    public class DesignerMST : IMSTDataSelectionViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DesignerMST"/> class.
        /// </summary>
        public DesignerMST()
        {
            // These are fixed sample values that the designer shows, not measured data.
            Name = "Super MST";
            Value = 3;
            TemperatureMeasured = 25.2;
            TemperatureSetpoint = 25;
        }

        /// <summary>
        /// Generates the random data series for the implementation of <see cref="IMSTDataSelectionViewModel.GetNormalizedMstDataSeriesAsync"/>
        /// </summary>
        /// <returns>The generated data series.</returns>
        public XyDataSeries<double, double> GenerateRandomDataSeries()
        {
            var random = new System.Random();
            var xyDataSeries = new XyDataSeries<double, double>();
            // The X values are sorted while the Y values are not, because the data series is
            // appended in ascending X order. Both sequences have 20 points, each in the range 0 to
            // 1.
            xyDataSeries.Append(
                                        Enumerable.OrderBy(Enumerable.Select(Enumerable.Range(0, 20), i => random.NextDouble()), x => x), // sort
                                        Enumerable.Select(Enumerable.Range(0, 20), i => random.NextDouble()));
            return xyDataSeries;
        }

        /// <summary>
        /// Implementation of <see cref="IMSTDataSelectionViewModel.GetNormalizedMstDataSeriesAsync"/>
        /// </summary>
        /// <returns>The <see cref="XyDataSeries{XDataType,YDataType}"/> of <see cref="double"/> normalized to a range between 0 and 1.</returns>
        public Task<XyDataSeries<double, double>> GetNormalizedMstDataSeriesAsync()
        {
            // Runs on the thread pool so the designer follows the same async path as the real view
            // model.
            return Task.Run(() => GenerateRandomDataSeries());
        }

        /// <summary>
        /// Implements <see cref="IMSTDataSelectionViewModel.Name"/>
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Implements <see cref="IMSTDataSelectionViewModel.Value"/>
        /// </summary>
        public double Value
        {
            get;
            private set;
        }

        /// <summary>
        /// Implements <see cref="IMSTDataSelectionViewModel.TemperatureMeasured"/>
        /// </summary>
        public double TemperatureMeasured
        {
            get;
            private set;
        }

        /// <summary>
        /// Implements <see cref="IMSTDataSelectionViewModel.TemperatureSetpoint"/>
        /// </summary>
        public double TemperatureSetpoint
        {
            get;
            private set;
        }


        /// <summary>
        /// Never assigned, so it is always null.
        /// </summary>
        public MSTModel Model
        {
            get;
            private set;
        }
    }
}
