/*
 * A merge set node in the project tree with an editable name and color and an expand state. Its
 * run nodes are exposed read-only, so callers cannot add or remove them directly. It reports
 * whether a run dragged over it is compatible and why not, and tracks name editing per workflow
 * view through a request command. It is disposable.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using LanveRo.Model;
using BrinoZo;

namespace AffinityAnalysis.ViewModel.ProjectTree
{
    public interface IMergeSetTreeViewModel : IDisposable
    {
        string Name { get; set; }
        Color Color { get; set; }
        string AdditionalHeader { get; }
        string SubHeaderText { get; }
        MergeSetModel Model { get; }
        bool IsDraggingCompatibleRun { get; }
        bool IsDraggingIncompatibleRun { get; }
        string RunDraggingIncompatibilityReason { get; }
        EditingNameWorkflowStep IsEditingNameInView { get; set; }
        DelegateCommand<EditingNameWorkflowStep> NameEditingRequestCommand { get; }
        ReadOnlyObservableCollection<IRunTreeViewModel> Runs { get; }
        bool IsExpanded { get; set; }
    }
}
