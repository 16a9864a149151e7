/*
 * Defines the analysis node of the project tree and the view in which a name is being edited. The
 * node shows its merge sets read-only and reports whether a run dragged over it is compatible, and
 * why not if it isn't. It accepts merge sets by drag and drop and offers commands for expert mode,
 * for name editing and for switching the analysis mode to MST or to initial fluorescence.
 */
using System;
using System.Collections.ObjectModel;
using LanveRo.Model;
using BrinoZo;
using LanbeLix.DragDrop;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    /// <summary>
    /// Used by both analysis and merge set nodes. NotEditing is the idle value, and each other
    /// value names the view in which a name is being edited.
    /// </summary>
    public enum EditingNameWorkflowStep
    {
        NotEditing,
        EditingInDataSelectionView,
        EditingInDoseResponseView,
        EditingInCompareResultsView,
    }

    public partial interface IAnalysisTreeViewModel
    {
        string Name { get; set; }
        DateTime TimeStamp { get; }
        string AdditionalHeader { get; }
        bool IsDraggingCompatibleRun { get; }
        bool IsDraggingIncompatibleRun { get; }
        string RunDraggingIncompatibilityReason { get; }
        ReadOnlyObservableCollection<IMergeSetTreeViewModel> MergeSets { get; }
        AnalysisModel Model { get; }
        bool IsExpanded { get; set; }
        bool IsInExpertMode { get; }
        EditingNameWorkflowStep IsEditingNameInView { get; set; }
        DelegateCommand<bool> SetExpertModeCommand { get; }
        DelegateCommand<EditingNameWorkflowStep> NameEditingRequestCommand { get; }
        IDragDropCommand DragDropMergeSetCommand { get; }
        DelegateCommand ChangeAnalysisModeToMSTCommand { get; }
        DelegateCommand ChangeAnalysisModeToIniFluoCommand { get; }
    }
}
