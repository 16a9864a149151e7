/*
 * Base for undoable commands that keeps the validity flag. A command starts valid, and
 * InvalidateCommand turns it false, raising IsValidChanged once. Subclasses supply Execute, Undo,
 * description and dirtiness.
 */
using System;

namespace BrinoZo.UndoRedo
{
	public abstract class BaseUndoableCommand : IUndoableCommand
	{
		private bool _isValid;

		public abstract string CommandDescription { get; }
		public abstract bool MakesDirty { get; }

		#region IUndoableCommand

		public bool IsValid
		{
			get
			{
				return _isValid;
			}
			private set
			{
				if (_isValid != value)
				{
					_isValid = value;
					OnIsValidChanged();
				}
			}
		}

		public event EventHandler IsValidChanged;

		protected virtual void OnIsValidChanged()
		{
			var handler = IsValidChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		public void InvalidateCommand()
		{
			IsValid = false;
		}

		#endregion

		public abstract void Execute();
		public abstract void Undo();

		protected BaseUndoableCommand()
		{
			// Runs before any handler can attach, so nobody observes this first change.
			IsValid = true;
		}
	}
}
