using LanveRo.Model;
using BrinoZo.UndoRedo;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    /// <summary>
    /// Used to append or remove a run to or from a mergeset.
    /// </summary>
    public class AppendOrRemoveRunToMergeSetUndoableCommand : BaseUndoableCommand
    {
        private readonly MergeSetModel _mergeSet;
        private readonly RunModel _run;
        private readonly bool _append;
        private readonly string _commandDescription;

        /// <summary>
        /// Creates a new instance of <see cref="AppendOrRemoveRunToMergeSetUndoableCommand"/>.
        /// </summary>
        public AppendOrRemoveRunToMergeSetUndoableCommand(MergeSetModel mergeSet, RunModel run, bool append)
        {
            _mergeSet = mergeSet;
            _run = run;
            _append = append;
            if (append)
            {
                _commandDescription = "Add Run to Merge-Set";
            }
            else
            {
                _commandDescription = "Remove Run from Merge-Set";
            }
        }

        /// <summary>
        /// Gets description of what this command does.
        /// </summary>
        public override string CommandDescription
        {
            get { return _commandDescription; }
        }

        /// <summary>
        /// Perform the command.
        /// </summary>
        public override void Execute()
        {
            if (_append)
            {
                // Execute only attempts the append; whether the run actually joins the merge set
                // is decided by the merge set, so Undo removes the run regardless of that outcome.
                _mergeSet.TryToAppendRun(_run);
            }
            else
            {
                _mergeSet.RemoveRun(_run);
            }
        }

        /// <summary>
        /// Undo a command
        /// </summary>
        public override void Undo()
        {
            if (_append)
            {
                // Undo mirrors Execute: an append is reversed by removing the same run instance,
                // and a removal is reversed by trying to append it again.
                _mergeSet.RemoveRun(_run);
            }
            else
            {
                _mergeSet.TryToAppendRun(_run);
            }
        }

        /// <summary>
        /// Gets whether or not this command makes the source project dirty or not
        /// </summary>
        public override bool MakesDirty
        {
            // Adding or removing a run always changes project content, so every execution and undo
            // marks the project dirty.
            get { return true; }
        }
    }
}
