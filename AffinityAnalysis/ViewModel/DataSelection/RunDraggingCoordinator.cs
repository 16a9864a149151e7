/*
 * Tracks the project item being dragged, whether it came from the data selection list or from the
 * project tree, and announces each change through DraggingChanged.
 */
using System;
using LanveRo.Model;
using AffinityAnalysis.ViewModel.ProjectTree;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public class RunDraggingCoordinator : IRunDraggingCoordinator, IDraggingContext
    {
        private IProjectItemModel _draggedProjectItemModel;

        #region public methods
        /// <summary>
        /// Only the run's model is kept, so both drag sources leave the coordinator in the same
        /// state for a given model.
        /// </summary>
        public void DragDataStorageRun(RunDataSelectionViewModel run)
        {
            DraggedProjectItemModel = run.Model;
        }

        #endregion
        

        public void DragProjectTreeRun(RunTreeViewModel run)
        {
            DraggedProjectItemModel = run.Model;
        }

        public void StopDragging()
        {
            DraggedProjectItemModel = null;
        }

        public bool IsDragging
        {
            get { return DraggedProjectItemModel != null; }
        }

        /// <summary>
        /// The comparison is reference equality on the interface, so dragging the same model again
        /// or stopping twice raises no event. IsDragging is derived from this value and changes
        /// with it.
        /// </summary>
        public IProjectItemModel DraggedProjectItemModel
        {
            get
            {
                return _draggedProjectItemModel;
            }
            private set
            {
                if (_draggedProjectItemModel != value)
                {
                    _draggedProjectItemModel = value;
                    OnDraggingChanged();
                }
            }
        }

        public event EventHandler DraggingChanged;

        protected virtual void OnDraggingChanged()
        {
            EventHandler handler = DraggingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
