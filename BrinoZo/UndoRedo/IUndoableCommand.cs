using System;

namespace BrinoZo.UndoRedo
{
    public interface IUndoableCommand
    {
        /// <summary>
        /// Human readable form of this command. It can be shown to the user to tell him
        /// what the next undo and redo steps are.
        /// </summary>
        string CommandDescription { get; }

        /// <summary>
        /// Determines whether a file is marked dirty after this command is executed
        /// </summary>
        bool MakesDirty { get; }

        /// <summary>
        /// Determines wether or not this command is valid to be executed regarding the
        /// collections it may operate on. The command may be exempted from the timeline afterwards
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Raised when IsValid changes, so a command that became invalid can be taken off the
        /// timeline.
        /// </summary>
        event EventHandler IsValidChanged;

        /// <summary>
        /// Defines the actual execution of this command
        /// </summary>
        void Execute();

        /// <summary>
        /// Defines the undo step of this command
        /// </summary>
        void Undo();

        /// <summary>
        /// Manually invalidates the given command making it disentangle from file timeline automatically
        /// </summary>
        void InvalidateCommand();
    }
}
