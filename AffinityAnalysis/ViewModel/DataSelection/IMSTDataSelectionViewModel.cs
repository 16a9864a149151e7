/*
 * This part of the MST selection view model exposes its model and a normalized trace series that
 * is built asynchronously for charting.
 */
using System.Threading.Tasks;
using LanveRo.Model;
using SciChart.Charting.Model.DataSeries;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public partial interface IMSTDataSelectionViewModel
    {
        Task<XyDataSeries<double, double>> GetNormalizedMstDataSeriesAsync();
        MSTModel Model { get; }
    }
}
