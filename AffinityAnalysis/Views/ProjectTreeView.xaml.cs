/*
 * Turns mouse and drag events of the tree into calls on its view models. A left press records the
 * point and the item under it. A long enough move with the button held starts a drag of that item.
 * DragOver and Drop share the same target lookup and parameter building, so the cursor shown
 * during a drag matches what the drop does. Parent merge sets and analyses are found by searching
 * the view model's Analyses lists.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AffinityAnalysis.ViewModel.DataSelection;
using AffinityAnalysis.ViewModel.ProjectTree;
using LanbeLix.DragDrop;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// The project tree (analyses, merge sets, runs, MSTs) of a <see cref="ProjectTreeViewModel"/>.
    /// Drag and drop hands over to the view models: an analysis is moved with
    /// DragDropAnalysisSetCommand, a merge set with its analysis's DragDropMergeSetCommand, and a run
    /// dragged from the data storages is added with IncludeToMergeSetWithCommand.
    /// </summary>
    public partial class ProjectTreeView : UserControl
    {
        /// <summary>
        /// Set on each left press; the item is cleared as soon as a move starts a drag, so one
        /// press starts at most one drag.
        /// </summary>
        private Point _dragStartPoint;
        private object _dragStartItem;

        public ProjectTreeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the DataContext is of another type; every caller then does nothing.
        /// </summary>
        private ProjectTreeViewModel ViewModel => DataContext as ProjectTreeViewModel;

        /// <summary>
        /// The view model of the tree item under the given element, or null outside any item.
        /// </summary>
        private static object GetItemUnder(object originalSource)
        {
            var element = originalSource as DependencyObject;
            // Climbs from the element hit to the nearest TreeViewItem.
            while (element != null && !(element is TreeViewItem))
            {
                // VisualTreeHelper takes only visuals, so content elements such as text runs climb
                // through their logical parent instead.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return (element as TreeViewItem)?.DataContext;
        }

        private void ProjectHeaderTreeView_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Measured against the tree, the same element the move handler uses, so both points
            // are in the same coordinates.
            _dragStartPoint = e.GetPosition(ProjectHeaderTreeView);
            _dragStartItem = GetItemUnder(e.OriginalSource);
        }

        /// <summary>
        /// Only analyses and merge sets are dragged inside the tree; they are reordered on drop.
        /// </summary>
        private void ProjectHeaderTreeView_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragStartItem == null)
            {
                return;
            }
            if (!Utilities.IsMovementBigEnough(_dragStartPoint, e.GetPosition(ProjectHeaderTreeView)))
            {
                return;
            }
            var draggedItem = _dragStartItem;
            // Cleared before the type check, so an item that cannot be dragged is not tried again
            // on later moves of the same press.
            _dragStartItem = null;
            if (draggedItem is IAnalysisTreeViewModel || draggedItem is IMergeSetTreeViewModel)
            {
                // DoDragDrop returns only once the drop is done or cancelled.
                DragDrop.DoDragDrop(ProjectHeaderTreeView, new DataObject(typeof(IProjectTreeViewModel), draggedItem), DragDropEffects.Move);
            }
        }

        private void ProjectHeaderTreeView_OnDragOver(object sender, DragEventArgs e)
        {
            var target = GetItemUnder(e.OriginalSource);
            // Starts refused; only a target matched below turns the effect on. Handled is set at
            // the end so the tree's own handling does not change it.
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(typeof(RunDataSelectionViewModel)))
            {
                // The nodes know from the dragging coordinator whether the dragged run fits them.
                var analysis = target as IAnalysisTreeViewModel;
                // A run node stands for its merge set, so a run dropped on another run joins that
                // run's merge set.
                var mergeSet = target as IMergeSetTreeViewModel ?? FindMergeSetOfRun(target as IRunTreeViewModel);
                // An analysis whose IsDraggingIncompatibleRun is true leaves the effect at None,
                // and the cursor shows the drop is refused.
                if ((analysis != null && !analysis.IsDraggingIncompatibleRun) || (mergeSet != null && !mergeSet.IsDraggingIncompatibleRun))
                {
                    e.Effects = DragDropEffects.Copy;
                }
            }
            else if (e.Data.GetDataPresent(typeof(IProjectTreeViewModel)))
            {
                if (CreateMoveParameters(e.Data.GetData(typeof(IProjectTreeViewModel)), target, out var command, out var parameters)
                    && ((ICommand)command).CanExecute(parameters))
                {
                    e.Effects = DragDropEffects.Move;
                }
            }
            e.Handled = true;
        }

        private void ProjectHeaderTreeView_OnDrop(object sender, DragEventArgs e)
        {
            var target = GetItemUnder(e.OriginalSource);
            if (e.Data.GetDataPresent(typeof(RunDataSelectionViewModel)))
            {
                var run = (RunDataSelectionViewModel)e.Data.GetData(typeof(RunDataSelectionViewModel));
                var analysis = target as IAnalysisTreeViewModel;
                var mergeSet = target as IMergeSetTreeViewModel ?? FindMergeSetOfRun(target as IRunTreeViewModel);
                if (analysis != null)
                {
                    // Dropped on an analysis, no merge set is given.
                    run.IncludeToMergeSetWithCommand(analysis.Model, null, false);
                }
                else if (mergeSet != null)
                {
                    // The run is included through the analysis model, so the merge set's analysis
                    // is looked up; a merge set in no analysis makes the drop do nothing.
                    var parentAnalysis = FindAnalysisOfMergeSet(mergeSet);
                    if (parentAnalysis != null)
                    {
                        run.IncludeToMergeSetWithCommand(parentAnalysis.Model, mergeSet.Model, false);
                    }
                }
            }
            else if (e.Data.GetDataPresent(typeof(IProjectTreeViewModel)))
            {
                // The same check as in DragOver guards Execute, so a drop the cursor showed as
                // refused does nothing.
                if (CreateMoveParameters(e.Data.GetData(typeof(IProjectTreeViewModel)), target, out var command, out var parameters)
                    && ((ICommand)command).CanExecute(parameters))
                {
                    ((ICommand)command).Execute(parameters);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// An analysis dropped on an analysis, or a merge set dropped on a merge set, gives the
        /// reorder command and the list positions; anything else gives false.
        /// </summary>
        private bool CreateMoveParameters(object dragged, object target, out IDragDropCommand command, out DragDropCommandParameters parameters)
        {
            command = null;
            parameters = null;
            var viewModel = ViewModel;
            // Without a view model, dragged item or target there is nothing to reorder.
            if (viewModel == null || dragged == null || target == null)
            {
                return false;
            }
            if (dragged is IAnalysisTreeViewModel draggedAnalysis && target is IAnalysisTreeViewModel targetAnalysis)
            {
                command = viewModel.DragDropAnalysisSetCommand;
                // Analyses move within one list: dragging the third analysis onto the first gives
                // SourceIndex 2 and TargetIndex 0.
                parameters = new DragDropCommandParameters
                {
                    SourceList = viewModel.Analyses,
                    SourceIndex = viewModel.Analyses.IndexOf(draggedAnalysis),
                    TargetList = viewModel.Analyses,
                    TargetIndex = viewModel.Analyses.IndexOf(targetAnalysis)
                };
                return true;
            }
            if (dragged is IMergeSetTreeViewModel draggedMergeSet && target is IMergeSetTreeViewModel targetMergeSet)
            {
                // The target merge set may belong to another analysis, so both parents are looked
                // up and both lists go into the parameters.
                var sourceAnalysis = FindAnalysisOfMergeSet(draggedMergeSet);
                var targetAnalysisOfMergeSet = FindAnalysisOfMergeSet(targetMergeSet);
                if (sourceAnalysis == null || targetAnalysisOfMergeSet == null)
                {
                    return false;
                }
                // The command of the analysis the merge set comes from handles the move.
                command = sourceAnalysis.DragDropMergeSetCommand;
                parameters = new DragDropCommandParameters
                {
                    SourceList = sourceAnalysis.MergeSets,
                    SourceIndex = sourceAnalysis.MergeSets.IndexOf(draggedMergeSet),
                    TargetList = targetAnalysisOfMergeSet.MergeSets,
                    TargetIndex = targetAnalysisOfMergeSet.MergeSets.IndexOf(targetMergeSet)
                };
                return true;
            }
            return false;
        }

        private IAnalysisTreeViewModel FindAnalysisOfMergeSet(IMergeSetTreeViewModel mergeSet)
        {
            // The first analysis whose MergeSets contains the merge set; null when none does or
            // there is no view model.
            return ViewModel?.Analyses.FirstOrDefault(analysis => analysis.MergeSets.Contains(mergeSet));
        }

        private IMergeSetTreeViewModel FindMergeSetOfRun(IRunTreeViewModel run)
        {
            if (run == null)
            {
                return null;
            }
            // Searches every merge set of every analysis and takes the first that holds the run.
            return ViewModel?.Analyses.SelectMany(analysis => analysis.MergeSets).FirstOrDefault(mergeSet => mergeSet.Runs.Contains(run));
        }
    }
}
