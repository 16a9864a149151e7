/*
 * An MST node in the project tree. The nullable IncludedInAnalysisBoolean allows null besides true
 * and false.
 */
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public interface IMSTTreeViewModel
    {
        string Name { get; }
        double TemperatureMeasured { get; }
        double TemperatureSetpoint { get; }
        bool? IncludedInAnalysisBoolean { get; set; }
        MSTModel Model { get; }
    }
}
