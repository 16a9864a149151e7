using System.Threading.Tasks;
using LanveRo.Model;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public interface IMSTDataSelectionViewModel
    {
        string Name { get; }
        double Value { get; }
        double TemperatureMeasured { get; }
        double TemperatureSetpoint { get; }
        /// <summary>
        /// Async because building the normalized series can take time. Callers must await it before
        /// binding.
        /// </summary>
        Task<XyDataSeries<double, double>> GetNormalizedMstDataSeriesAsync();
        MSTModel Model { get; }
    }
}
