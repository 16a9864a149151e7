/*
 * Undoable command that changes the application's selected item and remembers the previous
 * selection for Undo. Null is handled explicitly on both paths. It reports false for MakesDirty.
 */
using LanveRo.Model;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel
{
    public class ChangeApplicationSelectionCommand : BaseUndoableCommand
    {
        private readonly ApplicationContext _applicationContext;
        private readonly IProjectItemModel _newSelection;
        private IProjectItemModel _oldSelection;

        public ChangeApplicationSelectionCommand( ApplicationContext applicationContext, IProjectItemModel newSelection )
        {
            _applicationContext = applicationContext;
            _newSelection       = newSelection;
        }

        public override string CommandDescription
        {
            get { return "Application Context Initialization"; }
        }

        /// <summary>
        /// The previous selection is captured at execution time, so a repeated Execute records
        /// whatever was selected just before it.
        /// </summary>
        public override void Execute()
        {
            _oldSelection = _applicationContext.SelectedItem;
            _applicationContext.SelectedItem = _newSelection;

            // Setting SelectedItem to null only marks the selection as in context and leaves the
            // current levels alone, so the context must be cleared separately.
            if ( _newSelection == null )
                _applicationContext.ClearCurrentContext();
        }

        public override void Undo()
        {
            _applicationContext.SelectedItem = _oldSelection;

            // Restoring a null selection clears the context for the same reason as in Execute.
            if ( _oldSelection == null )
                _applicationContext.ClearCurrentContext();
        }

        public override bool MakesDirty
        {
            get { return false; }
        }
    }
}
