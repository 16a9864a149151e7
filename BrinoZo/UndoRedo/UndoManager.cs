using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace BrinoZo.UndoRedo
{
    /// <summary>
    /// Keeps undo and redo stacks, optional command grouping, and a signed count of dirtying steps
    /// away from the last clean state.
    /// </summary>
    public class UndoManager
    {
        #region Singleton

        /// <summary>
        /// Must be assigned before the static SetProperty is used, which dereferences it.
        /// </summary>
        public static UndoManager Instance { get; set; }

        #endregion

        #region Public

        #region CanUndo/CanRedo

        public event EventHandler CanUndoChanged;
        public bool CanUndo
        {
            get { return _undoStack.Count > 0; }
        }

        protected virtual void OnUndoChanged()
        {
            var handler = CanUndoChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler CanRedoChanged;
        public bool CanRedo
        {
            get { return _redoStack.Count > 0; }
        }

        protected virtual void OnRedoChanged()
        {
            var handler = CanRedoChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Flag for if is executing undo or redo
        /// </summary>
        public bool IsExecutingUndoRedoCommand { get; private set; }

        #endregion

        //grouping

        /// <summary>
        /// Flag that indicates if currently executing a group command
        /// </summary>
        public bool IsInGroupCommandContext
        {
            get
            {
                // Group contexts nest; only the outermost one collects and later pushes the group.
                return (_groupCommandContextCount > 0);
            }
        }

        #region IsDirty

        public event EventHandler IsDirtyChanged;

        public bool IsDirty
        {
            // Dirty means any nonzero distance: positive after new or redone dirtying commands,
            // negative after undoing past the clean point.
            get { return DistanceFromCleanliness != 0; }
        }

        protected virtual void OnIsDirtyChanged()
        {
            var handler = IsDirtyChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        #endregion

        #endregion

        #region Public method

        //cleanliness

        /// <summary>
        /// Sets the current state to clean
        /// 2 steps
        /// 1. equaling the distance from cleanliness to 0
        /// and 2. executing the code on IsDirtyChanged
        /// </summary>
        public void SetClean()
        {
            DistanceFromCleanliness = 0;
        }

        //grouping

        /// <summary>
        /// Starts a group command that groups all next commands until this group command is stopped
        /// </summary>
        /// <returns>IDisposable that should be used with using to indicate a block of code the is a group command</returns>
        public IDisposable StartGroupCommand()
        {
            return StartGroupCommand("");
        }
        /// <summary>
        /// Starts a group command that groups all next commands until this group command is stopped
        /// </summary>
        /// <param name="description">Description that will be used in the method</param>
        /// <returns>IDisposable that should be used with using to indicate a block of code the is a group command</returns>
        public IDisposable StartGroupCommand(string description)
        {
            // Nested starts reuse the outer list and keep the outer description; the inner
            // description is ignored.
            if (!IsInGroupCommandContext)
            {
                _currentGroupChildUndoableCommands = new List<IUndoableCommand>();
                _currentGroupDescription = description;
            }

            var context = new GroupCommandContext(this);

            // The count rises after the context object is built, and every Dispose lowers it once.
            _groupCommandContextCount++;

            return context;
        }

        private void StopGroupCommand()
        {
            // Disposing a context more than once lowers the count again and can unbalance
            // grouping.
            _groupCommandContextCount--;

            if (!IsInGroupCommandContext)
            {
                // An empty group pushes nothing, so a using block with no commands leaves no undo
                // step.
                if (_currentGroupChildUndoableCommands.Count > 0)
                    PushNewCommand(new GroupUndoCommand(_currentGroupChildUndoableCommands, _currentGroupDescription));

                _currentGroupChildUndoableCommands = null;
                _currentGroupDescription = string.Empty;
            }
        }

        //property setting

        /// <summary>
        /// Sets the property on the target to a specified value with a simple and undoable command
        /// </summary>
        /// <typeparam name="TTarget">type of the target object (YOU DON'T NEED TO PROVIDE THIS, USE THE TARGET'S TYPE HERE)</typeparam>
        /// <typeparam name="TValue">type of the value to set (or return)</typeparam>
        /// <param name="target">target to perform the property set</param>
        /// <param name="action">action that returns the wanted property, e.g. '() => person.Name' for Person.Name
        ///  NOTE: including indexing of properties is not supported by the compiler</param>
        /// <param name="value">value of the new property</param>
        /// <param name="description">description to use</param>
        /// <param name="makesDirty">flag that indicates if it makes/adds dirtyness (on by default)</param>
        /// <returns>command that was run</returns>
        public static IUndoableCommand SetProperty<TTarget, TValue>(TTarget target, Expression<Func<TValue>> action,
            TValue value, string description, bool makesDirty = true)
        {
			var command = PropertyUndoableCommand.CreatePropertyUndoableCommand(target, action, value, description,
				makesDirty);
			// The command is pushed before it executes; inside a group it only joins the group but
			// still runs now.
			Instance.AddCommandAndExecute(command);

			return command;
        }

        /// <summary>
        /// Adds a command and executes it
        /// </summary>
        /// <param name="newCommand">new command to be added and executed</param>
		/// <returns>the result of the command's execution</returns>
		public T AddCommandAndExecute<T>(IUndoableCommandWithReturn<T> newCommand)
		{
			// Pushed first; an invalid command is skipped by PushNewCommand but still executed
			// below.
			PushNewCommand(newCommand);

			// The flag is not reset if Execute throws.
			IsExecutingUndoRedoCommand = true;
			var result = newCommand.Execute();
			IsExecutingUndoRedoCommand = false;

			return result;
		}

		/// <summary>
		/// Adds a command and executes it
		/// </summary>
		/// <param name="newCommand">new command to be added and executed</param>
        public void AddCommandAndExecute(IUndoableCommand newCommand)
        {
            PushNewCommand(newCommand);

            IsExecutingUndoRedoCommand = true;
            newCommand.Execute();
            IsExecutingUndoRedoCommand = false;
        }

        /// <summary>
        /// Adds a command to the undo stack without running it
        /// </summary>
        /// <param name="newCommand">new command to be added and executed</param>
        public void AddExecutedCommand(IUndoableCommand newCommand)
        {
            PushNewCommand(newCommand);
        }

        //invoking undo/redo

        /// <summary>
        /// Undo the last executed command
        /// Pops a UndoableCommand from the UndoStack, runs its Undo the
        /// Pushes it to the RedoStack
        /// </summary>
        public void UndoLastCommand()
        {
            if (CanUndo)
            {
                // Popped before Undo runs, so if Undo throws the command is in neither stack and
                // the flag stays set.
                var command = _undoStack.Pop();

                IsExecutingUndoRedoCommand = true;

				_logger.TraceEvent(TraceEventType.Information, 2000, "Undoing command {0}", GetDescriptionByReflectionIfEmpty(command));

                command.Undo();
                IsExecutingUndoRedoCommand = false;

                _redoStack.Push(command);

                // Example: clean, two dirtying commands gives distance 2; one undo gives 1;
                // undoing past the clean point gives -1.
                if (command.MakesDirty)
                    DistanceFromCleanliness--;

                // Both events fire unconditionally, even if the CanUndo or CanRedo values did not
                // change.
                OnUndoChanged();
                OnRedoChanged();
            }
        }

        /// <summary>
        /// Redo the last undone command
        /// Pops a UndoableCommand from the RedoStack, runs its Execute the
        /// Pushes it to the UndoStack
        /// </summary>
        public void RedoLastCommand()
        {
            if (CanRedo)
            {
                var command = _redoStack.Pop();

                IsExecutingUndoRedoCommand = true;

				_logger.TraceEvent(TraceEventType.Information, 2000, "Redoing command {0}", GetDescriptionByReflectionIfEmpty(command));

                command.Execute();
                IsExecutingUndoRedoCommand = false;

                _undoStack.Push(command);

                if (command.MakesDirty)
                    DistanceFromCleanliness++;

                OnUndoChanged();
                OnRedoChanged();
            }
        }

        #region Clearing

        /// <summary>
        /// Clears all commands
        /// </summary>
        public void ClearAllCommands()
        {
            // Unsubscribes from every stored command before clearing, so later invalidation of old
            // commands does not touch the emptied stacks.
            _redoStack
				.Union(_undoStack)
                .ForEach(command => command.IsValidChanged -= NewCommandOnIsValidChanged);

            _undoStack.Clear();
            _redoStack.Clear();
            OnUndoChanged();
            OnRedoChanged();

            // Clearing always marks the state clean, whatever was unsaved before.
            SetClean();
        }

        #endregion

        #endregion

        #region Internal

        #region Fields

        private int _distanceFromCleanliness;

        /// <summary>
        /// The list head is the stack top; Push and Pop come from LinkedListLikeAStack.
        /// </summary>
        private readonly LinkedList<IUndoableCommand> _undoStack = new LinkedList<IUndoableCommand>();
        private readonly LinkedList<IUndoableCommand> _redoStack = new LinkedList<IUndoableCommand>();

        //grouping

        private List<IUndoableCommand> _currentGroupChildUndoableCommands;
        private string _currentGroupDescription;
        private int _groupCommandContextCount;

        #endregion

        /// <summary>
        /// Resolved when the manager is constructed, so the module container must already be set
        /// up.
        /// </summary>
        private readonly TraceSource _logger = BrinoZoModule.Resolve<TraceSource>();

        #region Dirty implementation

        private int DistanceFromCleanliness
        {
            get
            {
                return _distanceFromCleanliness;
            }
            set
            {
                // IsDirtyChanged fires only when the dirty flag flips, e.g. 1 to 2 raises nothing,
                // 1 to 0 does.
                if (_distanceFromCleanliness != value)
                {
                    var oldIsDirty = IsDirty;
                    _distanceFromCleanliness = value;

                    if (oldIsDirty != IsDirty)
                        OnIsDirtyChanged();
                }
            }
        }

        #endregion

        #region Push new commands

        /// <summary>
        /// Pushes a new command to the UndoStack, updating grouping or dirtyness
        /// </summary>
        /// <param name="newCommand">new command to be added</param>
        private void PushNewCommand(IUndoableCommand newCommand)
        {
			// An invalid command is dropped without being stored and without affecting dirtiness.
			if (!newCommand.IsValid)
			{
				_logger.TraceEvent(TraceEventType.Warning, 2000, "Command '{0}' was already invalid when added to the UndoManager", GetDescriptionByReflectionIfEmpty(newCommand));
				return;
			}

			if (IsInGroupCommandContext)
            {
                // Grouped commands are not subscribed to IsValidChanged and do not count toward
                // dirtiness until the group is pushed.
                if (_currentGroupChildUndoableCommands == null)
					throw new Exception("Inconsistency on the list of child commands and the group context");

                _currentGroupChildUndoableCommands.Add(newCommand);
            }
            else
            {
                // A new top-level command wipes the redo history, so redone work cannot follow a
                // fresh change.
                _undoStack.Push(newCommand);
				newCommand.IsValidChanged += NewCommandOnIsValidChanged;

				_logger.TraceEvent(TraceEventType.Information, 2000, "Executing command {0}", GetDescriptionByReflectionIfEmpty(newCommand));

                // Dirty count is raised here, before the caller executes the command.
                // If the clean state was in the redo history it is lost, so the distance is set
                // beyond the reach of undoing every command.
                if (DistanceFromCleanliness < 0)
                    DistanceFromCleanliness = _undoStack.Count(c => c.MakesDirty) + 1;
                else if (newCommand.MakesDirty)
                    DistanceFromCleanliness++;

                _redoStack
					.ForEach(redoCommand => redoCommand.IsValidChanged -= NewCommandOnIsValidChanged);
                _redoStack.Clear();

                OnUndoChanged();
                OnRedoChanged();
            }
        }

        /// <summary>
        /// Drops a command that became invalid from whichever stack holds it, adjusting dirtiness
        /// when it lies between the current and clean states.
        /// </summary>
        private void NewCommandOnIsValidChanged(object sender, EventArgs eventArgs)
        {
            var command = (IUndoableCommand)sender;

            if (!command.IsValid)
            {
                bool removed = false;

                // invalidating the command makes it no longer undoable
                if (DistanceFromCleanliness > 0)
                {
                    // Only commands between the top and the clean point count toward the distance,
                    // so only those lower it when removed.
                    if (FindInvalidCommandBeforeCleanState(_undoStack, command, DistanceFromCleanliness))
                    {
                        if (command.MakesDirty)
                            DistanceFromCleanliness--;
                        removed = _undoStack.Remove(command);
                    }
                }
                else if (DistanceFromCleanliness < 0)
                {
                    if (FindInvalidCommandBeforeCleanState(_redoStack, command, DistanceFromCleanliness))
                    {
                        if (command.MakesDirty)
                            DistanceFromCleanliness++;
                        removed = _redoStack.Remove(command);
                    }
                }

                // A command beyond the clean point is removed without changing the distance, as it
                // does not count toward dirtiness.
                if (!removed)
                {
                    // alternative: simply remove!
                    if (!_undoStack.Remove(command) && !_redoStack.Remove(command))
						_logger.TraceEvent(TraceEventType.Warning, 0, "Invalid undoable command could not be found in undo or redo stack");
                }

                OnUndoChanged();
                OnRedoChanged();
            }
        }

        /// <summary>
        /// True when invalidCommand is found before the walk passes the given number of dirtying
        /// commands from the top. Example: distance 2 checks commands up to and including the
        /// second dirtying one.
        /// </summary>
        private static bool FindInvalidCommandBeforeCleanState(LinkedList<IUndoableCommand> stackToUse, IUndoableCommand invalidCommand,
            int distanceFromCleanliness)
        {
            int currentDistance = 0;
            // The sign only tells which stack holds the steps; the walk uses the magnitude.
            int cleanlinessDistance = System.Math.Abs(distanceFromCleanliness);

            foreach (var command in stackToUse)
            {
                if (command.MakesDirty)
                    currentDistance++;

                if (command == invalidCommand)
                    return true;
                if (currentDistance == cleanlinessDistance)
                    break;
            }

            return false;
        }

        private static string GetDescriptionByReflectionIfEmpty(IUndoableCommand newCommand)
        {
            // Falls back to the type's full name when the description is null, empty or
            // whitespace.
            return !string.IsNullOrWhiteSpace(newCommand.CommandDescription) ? newCommand.CommandDescription : newCommand.GetType().FullName;
        }

        #endregion

        #region NestedClasses

        /// <summary>
        /// Returned by StartGroupCommand; disposing it ends one level of grouping.
        /// </summary>
        private class GroupCommandContext : IDisposable
        {
            private readonly UndoManager _undoManager;
            private bool _wasDisposed;

            public GroupCommandContext(UndoManager undoManager)
            {
                _undoManager = undoManager;
            }

            #region Implementation of IDisposable
            public void Dispose()
            {
                _undoManager.StopGroupCommand();

                // _wasDisposed is only written, so it does not stop a second Dispose from ending
                // grouping again.
                _wasDisposed = true;

                GC.SuppressFinalize(this);
            }

			~GroupCommandContext()
			{
			}
            #endregion
        }
        #endregion

        #endregion
    }
}
