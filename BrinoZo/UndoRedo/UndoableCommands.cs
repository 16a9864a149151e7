/*
 * GroupUndoCommand runs several commands as one: children execute in order and undo in reverse,
 * and the group counts as dirty if any child does. It watches each child for invalidation, drops
 * invalid ones and invalidates itself once none remain. ActionInvoker wraps a delegate as an
 * invoker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace BrinoZo.UndoRedo
{
    public class GroupUndoCommand : BaseUndoableCommand
    {
        #region Fields

        private readonly string _commandDescription;
        private readonly List<IUndoableCommand> _childCommands;

        private bool _makesDirty;

        #endregion

        public GroupUndoCommand(IEnumerable<IUndoableCommand> childCommands, string description)
        {
            // Copies the sequence, so later changes to the caller's collection do not alter the
            // group.
            _childCommands = new List<IUndoableCommand>(childCommands);
            foreach (var childCommand in _childCommands)
                childCommand.IsValidChanged += ChildCommandOnIsValidChanged;
            _commandDescription = description;

            // If any of the commands makes the document dirty then the group command needs to make the document dirty
            _makesDirty = ChildCommands.Any(childCommand => childCommand.MakesDirty);
        }

        #region IUndoableCommand Members

        public IReadOnlyList<IUndoableCommand> ChildCommands
        {
            get { return _childCommands; }
        }

        public override string CommandDescription
        {
            get { return _commandDescription; }
        }

        public override bool MakesDirty
        {
            get { return _makesDirty; }
        }

        public override void Execute()
        {
            ChildCommands.ForEach(command => command.Execute());
        }

        public override void Undo()
        {
            // Undoes in reverse so each child undoes against the state it left behind. For
            // example, A then B is undone as B then A.
            ChildCommands.Reverse().ForEach(command => command.Undo());
        }

        #endregion

        public void AddChildCommand(IUndoableCommand childCommand)
        {
            _childCommands.Add(childCommand);
            // The OR means the flag stays true once any child is dirty: false | true gives true,
            // and a later clean child cannot reset it.
            _makesDirty |= childCommand.MakesDirty;
            // Children added through this method are watched for invalidation, as are those passed
            // to the constructor.
            childCommand.IsValidChanged += ChildCommandOnIsValidChanged;
        }

        /// <summary>
        /// Removes a child once it reports itself invalid and unsubscribes from it. Emptying the
        /// group makes the group itself invalid.
        /// </summary>
        private void ChildCommandOnIsValidChanged(object sender, EventArgs eventArgs)
        {
            var childCommand = (IUndoableCommand)sender;
            if (!childCommand.IsValid)
            {
                _childCommands.Remove(childCommand);
                childCommand.IsValidChanged -= ChildCommandOnIsValidChanged;
            }

            if (_childCommands.Count == 0)
                InvalidateCommand();
        }
    }

	public class ActionInvoker : IInvoker
	{
		private readonly Action _actionToInvoke;

		public ActionInvoker(Action actionToInvoke)
		{
			_actionToInvoke = actionToInvoke;
		}

		public void Invoke()
		{
			// A null action turns Invoke into a no-op.
			if (_actionToInvoke != null)
				_actionToInvoke();
		}
	}
}
