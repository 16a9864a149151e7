namespace AffinityAnalysis.ViewModel.DataSelection
{
	using System.Threading.Tasks;
    using AffinityAnalysis.Framework;
    using LanveRo.Model;
    using BrinoZo;
    using PririVik.Renletia.DataModel.Types;
    using SciChart.Charting.Model.DataSeries;
    using SciChart.Charting.Visuals.Annotations;

    /// <summary>
    /// Interface for <see cref="MSTDataSelectionViewModel"/> and <see cref="DesignerMST"/>
    /// </summary>
    public partial interface IMSTDataSelectionViewModel
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        double Value { get; }

        /// <summary>
        /// Gets the temperature measured.
        /// </summary>
        double TemperatureMeasured { get; }

        /// <summary>
        /// Gets the temperature setpoint.
        /// </summary>
        double TemperatureSetpoint { get; }
    }

    /// <summary>
    /// This view model represents <see cref="MSTModel"/> data for the data selection.
    /// Shows <see cref="IMSTDataSelectionViewModel.Value"/>, <see cref="IMSTDataSelectionViewModel.TemperatureMeasured"/> and <see cref="IMSTDataSelectionViewModel.TemperatureSetpoint"/> and provides <see cref="IMSTDataSelectionViewModel.GetNormalizedMstDataSeriesAsync"/>.
    /// </summary>
    public class MSTDataSelectionViewModel : ObservableObject, IMSTDataSelectionViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MSTDataSelectionViewModel"/> class.
        /// </summary>
        /// <param name="model">The <see cref="Model"/> to represent.</param>
        public MSTDataSelectionViewModel(MSTModel model)
        {
            Model = model;
            // A fixed value. It does not depend on the model.
            Value = 3; 
        }

        /// <summary>
        /// Gets the <see cref="MSTModel"/> to represent.
        /// </summary>
        public MSTModel Model { get; private set; }

        /// <summary>
        /// Gets the caption text of the <see cref="Model"/>.
        /// </summary>
        public string Name
        {
            get { return Model.Caption; }
        }

        /// <summary>
        /// Gets the value
        /// </summary>
        public double Value { get; private set; }

        /// <summary>
        /// Gets the temperature measured.
        /// </summary>
        public double TemperatureMeasured
        {
            get { return Model.TemperatureMeasured; }
        }

        /// <summary>
        /// Gets the temperature setpoint
        /// </summary>
        public double TemperatureSetpoint
        {
            get { return Model.TemperatureSetpoint; }
        }

        /// <summary>
        /// Converts the normalized trace of the <see cref="MSTModel"/> to an <see cref="XyDataSeries{XDataType,YDataType}"/>.
        /// </summary>
        /// <returns>The converted data series.</returns>
        public Task<XyDataSeries<double, double>> GetNormalizedMstDataSeriesAsync()
        {
            // Model.Caption, TemperatureMeasured and TemperatureSetpoint are read on every access,
            // but this method converts the trace once each time it is called.
            return Model.GetNormalizedMstTraceAsync().ContinueWith(
                mstTraceTask =>
                    {
                        // Reading Result rethrows a faulted trace task as an AggregateException in
                        // the returned task. Since no scheduler is passed, the conversion runs on
                        // the current task scheduler.
                        return TraceConverter.ConvertTraceToXyDataSeries(mstTraceTask.Result);
                    });
        }
    }
}
