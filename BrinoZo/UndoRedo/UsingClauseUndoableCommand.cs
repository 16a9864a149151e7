/*
 * Decorates another undoable command so each Execute and Undo runs inside an IDisposable scope
 * from the supplied factory. The scope is disposed as soon as the child returns or throws. The
 * description gets a prefix, while dirtiness and validity come straight from the child.
 */
using System;

namespace BrinoZo.UndoRedo
{
    public class UsingClauseUndoableCommand : IUndoableCommand
    {
        #region Fields

        private readonly IUndoableCommand _childCommand;
        private readonly Func<IDisposable> _usingFunc;

        #endregion

        public UsingClauseUndoableCommand(IUndoableCommand childCommand, Func<IDisposable> usingFunc)
        {
            _childCommand = childCommand;
            _usingFunc = usingFunc;

            // Re-raises the child's validity changes with this wrapper as sender, so a manager
            // listening on the wrapper can find it in its stacks.
            _childCommand.IsValidChanged += (sender, args) => OnIsValidChanged();
        }

        #region Implementation of IUndoableCommand
        public string CommandDescription
        {
            get { return "Using: " + _childCommand.CommandDescription; }
        }

        public bool MakesDirty
        {
            get { return _childCommand.MakesDirty; }
        }

        public bool IsValid
        {
            get { return _childCommand.IsValid; }
        }

        public event EventHandler IsValidChanged;

        protected virtual void OnIsValidChanged()
        {
            var handler = IsValidChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void Execute()
        {
            // The factory is called on every run, so each Execute or Undo gets a fresh scope.
            using (_usingFunc())
            {
                _childCommand.Execute();
            }
        }

        public void Undo()
        {
            using (_usingFunc())
            {
                _childCommand.Undo();
            }
        }

        /// <summary>
        /// Validity lives only in the child; invalidating it reaches this wrapper's listeners
        /// through the forwarded event.
        /// </summary>
        public void InvalidateCommand()
        {
            _childCommand.InvalidateCommand();
        }

        #endregion
    }
}
