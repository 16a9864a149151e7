/*
 * Adds undoable commands that add or remove a whole list in one call, using the IEnumerable<T>
 * overloads of RangeObservableCollection. The same factory pattern as the base class pairs each
 * range edit with its opposite range edit and executes it through the undo manager.
 */
using System.Collections.Generic;
using System.Reflection;
using BrinoZo;

namespace BrinoZo.UndoRedo
{
	public class RangeObservableCollectionChangedUndoableCommands<T> : CollectionChangeUndoableCommand<T>
	{
		protected RangeObservableCollectionChangedUndoableCommands(IInvoker executeMethod, IInvoker undoMethod, bool makesDirty)
			: base(executeMethod, undoMethod, makesDirty)
		{
		}

		public static IUndoableCommand ExecuteAddRangeToCollectionCommand(RangeObservableCollection<T> collection, List<T> itemsToAdd, bool makesDirty = true)
		{
			// Undo removes the same items by value with the range Remove.
			var command = new RangeObservableCollectionChangedUndoableCommands<T>(
				GetAddRangeToCollectionInvoker(collection, itemsToAdd),
				GetRemoveRangeFromCollectionInvoker(collection, itemsToAdd),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteRemoveRangeFromCollectionCommand(RangeObservableCollection<T> collection, List<T> itemsToRemove, bool makesDirty = true)
		{
			// Undo appends the items to the end with the range Add, so their earlier positions are
			// not restored.
			var command = new RangeObservableCollectionChangedUndoableCommands<T>(
				GetRemoveRangeFromCollectionInvoker(collection, itemsToRemove),
				GetAddRangeToCollectionInvoker(collection, itemsToRemove),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IInvoker GetAddRangeToCollectionInvoker(RangeObservableCollection<T> collection, List<T> itemsToAdd)
		{
			return new MethodReflectionInvoker(collection, GetAddRangeToCollectionMethod(), itemsToAdd);
		}

		public static IInvoker GetRemoveRangeFromCollectionInvoker(RangeObservableCollection<T> collection, List<T> itemsToRemove)
		{
			return new MethodReflectionInvoker(collection, GetRemoveRangeFromCollectionMethod(), itemsToRemove);
		}

		public static MethodInfo GetAddRangeToCollectionMethod()
		{
			// Giving IEnumerable<T> as the parameter type selects the range overload instead of
			// the inherited single-item Add(T).
			return typeof(RangeObservableCollection<T>).GetMethod("Add", new[] { typeof(IEnumerable<T>) });
		}

		public static MethodInfo GetRemoveRangeFromCollectionMethod()
		{
			// Selects the range Remove, which removes each listed item that is present and reports
			// them in one notification.
			return typeof(RangeObservableCollection<T>).GetMethod("Remove", new[] { typeof(IEnumerable<T>) });
		}
	}
}
