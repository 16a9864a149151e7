/*
 * Edits the cold and hot region bounds of a HotColdRegionModel, and each bound has its own change
 * event. StartRegionModification and EndRegionModification bracket an edit of the regions.
 */
using System;
using LanveRo.Model.PipelineModel;

namespace AffinityAnalysis.ViewModel.DoseResponseFit
{
    public interface IHotColdRegionViewModel
    {
        HotColdRegionModel Model { get; }
        double ColdRegionStart { get; set; }
        double ColdRegionEnd { get; set; }
        double HotRegionStart { get; set; }
        double HotRegionEnd { get; set; }
        event EventHandler ColdRegionStartChanged;
        event EventHandler ColdRegionEndChanged;
        event EventHandler HotRegionStartChanged;
        event EventHandler HotRegionEndChanged;
        void StartRegionModification();
        void EndRegionModification();
    }
}
