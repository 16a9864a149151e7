/*
 * Builds undoable collection edits as pairs of reflected calls: one that performs the edit and an
 * inverse that undoes it. Each factory creates the pair, passes the command to
 * UndoManager.Instance.AddCommandAndExecute and returns it. PropertyIndexerSetInvoker covers
 * indexer writes, and MultipleSameMethodInvoker replays one method for several values, which lets
 * Clear be undone.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace BrinoZo.UndoRedo
{
	/// <summary>
	/// Invoker for property indexer.
	/// </summary>
	public class PropertyIndexerSetInvoker : IInvoker
	{
		private readonly object _propertyOwner;
		private readonly PropertyInfo _property;
		private readonly object _argument;
		private readonly int _index;

		public PropertyIndexerSetInvoker(object propertyOwner, PropertyInfo property, object argument, int index)
		{
			_propertyOwner = propertyOwner;
			_property = property;
			_argument = argument;
			_index = index;
		}

		public void Invoke()
		{
			// Passing the index as the indexer argument makes this equivalent to owner[index] =
			// argument.
			_property.SetValue(_propertyOwner, _argument, new object[] { _index });
		}
	}

	/// <summary>
	/// InvokeBuilder that only invokes a single method multiple times (for each item in arguments)
	/// </summary>
	public class MultipleSameMethodInvoker<T> : IInvoker
	{
		private readonly object _methodOwner;
		private readonly MethodInfo _method;
		private readonly List<T> _arguments;

		public MultipleSameMethodInvoker(object methodOwner, MethodInfo method, IEnumerable<T> arguments)
		{
			_methodOwner = methodOwner;
			_method = method;
			// Copies the values now, so later changes to the source sequence do not change what
			// gets replayed.
			_arguments = new List<T>(arguments);
		}

		public void Invoke()
		{
			foreach (T value in _arguments)
			{
				var boxedValue = (object)value;
				// Makes one reflective call per stored value, in the stored order, each with a
				// single boxed argument.
				_method.Invoke(_methodOwner, new object[] { boxedValue });
			}
		}
	}

	/// <summary>
	/// Class that commands dealing with collection should derive/use.
	/// The main role is knowing MakesDirty to be default true.
	/// </summary>
	public class CollectionChangeUndoableCommand<T> : MethodInvokeUndoableCommand
	{
		#region Static Factory methods

		public static IUndoableCommand ExecuteAddToCollectionCommand(ICollection<T> collection, T itemToAdd, bool makesDirty = true)
		{
			// The undo side removes the same item by value.
			var command = new CollectionChangeUndoableCommand<T>(
				GetAddToCollectionInvoker(collection, itemToAdd),
				GetRemoveFromCollectionInvoker(collection, itemToAdd),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteRemoveFromCollectionCommand(ICollection<T> collection, T itemToRemove, bool makesDirty = true)
		{
			var list = collection as IList<T>;
			// For an IList the item's position is recorded, so undo reinserts it at the same
			// place. For example, removing b from [a, b, c] records index 1, and undo inserts b
			// back at 1.
			if (list != null)		// ICollection is not indexable so this is needed for RemoveAt version to be executed if we got an IList
			{
				int removeAtIndex = list.IndexOf(itemToRemove);
				return ExecuteRemoveAtFromListCommand(list, itemToRemove, removeAtIndex, makesDirty);
			}

			// Other collections are undone with Add, so the item's original position is not
			// preserved.
			var command = new CollectionChangeUndoableCommand<T>(
				GetRemoveFromCollectionInvoker(collection, itemToRemove),
				GetAddToCollectionInvoker(collection, itemToRemove),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteClearCollectionCommand(ICollection<T> collection, bool makesDirty = true)
		{
			MethodInfo addToCollectionMethod = GetAddToCollectionMethod();
			// The invoker copies the current items at this point, before the command clears them,
			// so undo re-adds them one by one in their former order.
			var addToCollectionInvoker = new MultipleSameMethodInvoker<T>(collection, addToCollectionMethod, collection);
			var command = new CollectionChangeUndoableCommand<T>(
				GetClearCollectionInvoker(collection),
				addToCollectionInvoker,
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteInsertInListCommand(IList<T> list, int index, T itemToAdd, bool makesDirty = true)
		{
			// Undo removes whatever sits at index, which is the inserted item as long as no other
			// edit moved it.
			var command = new CollectionChangeUndoableCommand<T>(
				GetInsertInListInvoker(list, index, itemToAdd),
				GetRemoveAtFromListInvoker(list, index),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteRemoveAtFromListCommand(IList<T> list, T itemToRemove, int index, bool makesDirty = true)
		{
			var command = new CollectionChangeUndoableCommand<T>(
				GetRemoveAtFromListInvoker(list, index),
				GetInsertInListInvoker(list, index, itemToRemove),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteReplaceItemInListCommand(IList<T> list, T itemToAdd, int index, bool makesDirty = true)
		{
			// Reads the current item before anything runs so undo can write it back. For example,
			// replacing index 1 of [x, y] with z sets list[1] = z, and undo sets list[1] = y.
			T itemToReplace = list[index];

			var command = new CollectionChangeUndoableCommand<T>(
				GetReplaceItemInListInvoker(list, itemToAdd, index),
				GetReplaceItemInListInvoker(list, itemToReplace, index),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}

		public static IUndoableCommand ExecuteMoveInCollectionCommand(ObservableCollection<T> list, int fromIndex, int toIndex, bool makesDirty = true)
		{
			// A move is inverted by swapping the indices. Move(0, 3) is undone by Move(3, 0),
			// which returns the item to position 0.
			var command = new CollectionChangeUndoableCommand<T>(
				GetMoveInCollectionInvoker(list, fromIndex, toIndex),
				GetMoveInCollectionInvoker(list, toIndex, fromIndex),
				makesDirty);
			UndoManager.Instance.AddCommandAndExecute(command);
			return command;
		}
		#endregion

		#region ctor
		/// <summary>
		/// Protected, so instances come only from the factories here or from subclasses. makesDirty
		/// passes straight to the base command.
		/// </summary>
		protected CollectionChangeUndoableCommand(IInvoker executeMethod, IInvoker undoMethod, bool makesDirty)
			: base(executeMethod, undoMethod, makesDirty)
		{
		}
		#endregion

		#region Invokers and methods getters
		public static IInvoker GetAddToCollectionInvoker(ICollection<T> collection, T itemToAdd)
		{
			return new MethodReflectionInvoker(collection, GetAddToCollectionMethod(), itemToAdd);
		}

		public static IInvoker GetRemoveFromCollectionInvoker(ICollection<T> collection, T itemToRemove)
		{
			return new MethodReflectionInvoker(collection, GetRemoveFromCollectionMethod(), itemToRemove);
		}

		public static IInvoker GetClearCollectionInvoker(ICollection<T> collection)
		{
			return new MethodReflectionInvoker(collection, GetClearCollectionMethod());
		}

		public static IInvoker GetInsertInListInvoker(IList<T> list, int index, T itemToAdd)
		{
			// Argument order follows IList<T>.Insert(int, T).
			return new MethodReflectionInvoker(list, GetInsertInCollectionMethod(), index, itemToAdd);
		}

		public static IInvoker GetRemoveAtFromListInvoker(IList<T> list, int index)
		{
			return new MethodReflectionInvoker(list, GetRemoveAtFromCollectionMethod(), index);
		}

		public static IInvoker GetReplaceItemInListInvoker(IList<T> list, T itemToInsert, int index)
		{
			return new PropertyIndexerSetInvoker(list, GetReplaceItemInCollectionProperty(), itemToInsert, index);
		}

		public static IInvoker GetMoveInCollectionInvoker(ObservableCollection<T> collection, int fromIndex, int toIndex)
		{
			return new MethodReflectionInvoker(collection, GetMoveInCollectionMethod(), fromIndex, toIndex);
		}
		#endregion

		#region Methods getters
		public static MethodInfo GetAddToCollectionMethod()
		{
			// Looking the method up on the interface lets the reflective call dispatch to whatever
			// concrete collection implements it.
			return typeof(ICollection<T>).GetMethod("Add", new[] { typeof(T) });
		}

		public static MethodInfo GetRemoveFromCollectionMethod()
		{
			return typeof(ICollection<T>).GetMethod("Remove", new[] { typeof(T) });
		}

		public static MethodInfo GetClearCollectionMethod()
		{
			// ICollection<T> declares only one Clear, so no parameter types are needed to pick it.
			return typeof(ICollection<T>).GetMethod("Clear");
		}

		public static MethodInfo GetInsertInCollectionMethod()
		{
			return typeof(IList<T>).GetMethod("Insert", new[] { typeof(int), typeof(T) });
		}

		public static MethodInfo GetRemoveAtFromCollectionMethod()
		{
			return typeof(IList<T>).GetMethod("RemoveAt", new[] { typeof(int) });
		}

		public static PropertyInfo GetReplaceItemInCollectionProperty()
		{
			// Item is the name reflection uses for the IList<T> indexer.
			return typeof(IList<T>).GetProperty("Item");
		}

		public static MethodInfo GetMoveInCollectionMethod()
		{
			// Move is declared on ObservableCollection<T> rather than on the list interfaces,
			// which is why the move commands take that type.
			return typeof(ObservableCollection<T>).GetMethod("Move",
				new[] { typeof(int), typeof(int) });
		}
		#endregion
	}
}
