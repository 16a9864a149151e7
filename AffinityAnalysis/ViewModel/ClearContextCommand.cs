/*
 * Undoable command that empties the application context. Before clearing, it stores the deepest
 * current item. Undo rebuilds the full chain of levels from that single item through
 * SetCurrentContext.
 */
using LanveRo.Model;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel
{
    public class ClearContextCommand : BaseUndoableCommand
    {
        private readonly ApplicationContext _context;
        private IProjectItemModel _oldContext;

        public ClearContextCommand(ApplicationContext context)
        {
            _context = context;
        }

        public override string CommandDescription
        {
            get { return "Application Context Reset"; }
        }

        public override void Execute()
        {
            // One item is enough to restore the context: SetCurrentContext finds its parent
            // analysis, merge set and run again. If nothing was current, this is null and Undo
            // just clears again.
            _oldContext = _context.GetDeepestContextItem();
            _context.ClearCurrentContext();
        }

        public override void Undo()
        {
            _context.SetCurrentContext( _oldContext );
        }

        public override bool MakesDirty
        {
            get { return false; }
        }
    }
}
