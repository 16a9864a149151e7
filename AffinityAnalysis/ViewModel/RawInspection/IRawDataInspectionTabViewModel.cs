/*
 * A raw data inspection tab with a name and switchable visibility.
 */
namespace AffinityAnalysis.ViewModel.RawInspection
{
    public interface IRawDataInspectionTabViewModel
    {
        string Name { get; }
        bool Visible { get; set; }
    }
}
