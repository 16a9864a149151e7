using BrinoZo;
using BrinoZo.Collections;
using BrinoZo.UndoRedo;
using LanbeLix.DragDrop;

namespace AffinityAnalysis.ViewModel.ProjectTree {
    /// <summary>
    /// Drag and drop command, used to reorder Merge-Sets Lists within an analysis elements inside the <see cref="ProjectTreeView"/>
    /// </summary>
    /// <typeparam name="T">An element of a <see cref="RangeObservableCollection{T}"/>.</typeparam>
    public class DragDropCommand<T> : BaseCommand<DragDropCommandParameters>, IDragDropCommand {
        /// <summary>
        /// The collection.
        /// </summary>
        public RangeObservableCollection<T> Collection { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DragDropCommand{T}"/> class for the given <see cref="Collection"/>.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public DragDropCommand(RangeObservableCollection<T> collection = null) {
            Collection = collection;
        }

        /// <summary>
        /// The move is done through the undoable collection command, so each reorder can be undone.
        /// </summary>
        public override void Execute(DragDropCommandParameters parameter) {
            if(Collection == null) {
                return;
            }
            CollectionChangeUndoableCommand<T>.ExecuteMoveInCollectionCommand(Collection, parameter.SourceIndex, parameter.TargetIndex);
        }

        /// <summary>
        /// Only reorders within the same list are allowed; a drop into another list is refused.
        /// </summary>
        public override bool CanExecute(DragDropCommandParameters parameter) {
            if (Collection == null) {
                return false;
            }
            return parameter.SourceList == parameter.TargetList;
        }
    }
}
