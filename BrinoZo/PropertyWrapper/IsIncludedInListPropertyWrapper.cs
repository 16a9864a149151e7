using System;
using System.Collections.ObjectModel;

namespace BrinoZo.PropertyWrapper
{
	/// <summary>
	/// Wrapper for checking if an item is included in a ObservableCollection
	/// </summary>
	/// <typeparam name="T">type of property to check value</typeparam>
	public class IsIncludedInListPropertyWrapper<T> : IReadOnlyPropertyWrapper<bool>, IDisposable where T : class
	{
		/// <summary>
		/// Tracks whether the item is in the collection, by reference.
		/// </summary>
		private readonly ObservableCollection<T> _collection;
		private readonly T _item;
		private readonly NotifyCollectionChangedHelper<T> _collectionChangedHelper;

		public IsIncludedInListPropertyWrapper(ObservableCollection<T> collection, T item)
		{
			_collection = collection;
			_item = item;

			// Dispose releases the collection subscription, so the collection does not keep this
			// wrapper alive.
			_collectionChangedHelper = NotifyCollectionChangedHelper<T>.Create(collection, OnNewSelectedItem, OnRemovedSelectedItem);

			Value = collection.Contains(item);
		}

		private void OnNewSelectedItem(T newItem)
		{
			if (newItem == _item)
				Value = true;
		}

		private void OnRemovedSelectedItem(T removedItem)
		{
			// Rechecked rather than set to false, since the collection may hold the same item more
			// than once.
			if (removedItem == _item)
				Value = _collection.Contains(_item);
		}

		/// <summary>
		/// Event that triggers when the wrapped property changes
		/// </summary>
		public event EventHandler ValueChanged;

		/// <summary>
		/// Value of the wrapped property
		/// </summary>
		private bool _Value;

		public bool Value
		{
			get { return _Value; }
			private set
			{
				if (_Value != value)
				{
					_Value = value;
					OnValueChanged();
				}
			}
		}

		protected virtual void OnValueChanged()
		{
			var handler = ValueChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			_collectionChangedHelper.Dispose();
		}
	}
}
