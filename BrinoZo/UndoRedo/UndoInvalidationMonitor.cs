/*
 * Watches a property wrapper and invalidates an undoable command the first time the predicate
 * holds for a new value. It then unsubscribes, so later changes have no effect.
 */
using System;
using BrinoZo.PropertyWrapper;

namespace BrinoZo.UndoRedo
{
	public class UndoInvalidationMonitor<T>
	{
		private readonly IUndoableCommand _command;
		private readonly Func<T, bool> _predicateAction;
		private readonly IReadOnlyPropertyWrapper<T> _readOnlyPropertyWrapper;

		public UndoInvalidationMonitor(IUndoableCommand command, Func<T, bool> predicateAction, IReadOnlyPropertyWrapper<T> readOnlyPropertyWrapper)
		{
			_command = command;
			_predicateAction = predicateAction;
			_readOnlyPropertyWrapper = readOnlyPropertyWrapper;

			// Only changes after construction are checked; a current value that already satisfies
			// the predicate does not invalidate the command.
			readOnlyPropertyWrapper.ValueChanged += ValueChanged;
		}

		private void ValueChanged(object sender, EventArgs e)
		{
			if (_predicateAction(_readOnlyPropertyWrapper.Value))
			{
				_command.InvalidateCommand();
				_readOnlyPropertyWrapper.ValueChanged -= ValueChanged;
			}
		}
	}
}
