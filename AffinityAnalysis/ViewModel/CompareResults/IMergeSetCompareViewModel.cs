/*
 * A merge set entry in the results comparison, with visibility and highlight toggles and a
 * settable fit equation type whose current model is read-only.
 */
using PririVik.Renletia.DataModel.Types;
using LanveRo.Model.Fitting;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    public interface IMergeSetCompareViewModel
    {
        string Name { get; }
        bool IsVisible { get; set; }
        bool IsHighlighted { get; set; }
        string AdditionalHeader { get; }
        FitEquationType CurrentFitEquationType { get; set; }
        FitEquationBaseModel CurrentFitEquationModel { get; }
    }
}
