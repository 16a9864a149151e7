using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BrinoZo
{
	/// <summary>
	/// Marks a bulk clear so collection views can be sent a Reset instead of per-item removals.
	/// </summary>
	public class ClearRangeNotifyCollectionChangedEventArgs : NotifyCollectionChangedEventArgs
	{
		public ClearRangeNotifyCollectionChangedEventArgs(IList removedItems) : base(NotifyCollectionChangedAction.Remove, removedItems)
		{
		}
	}

	public class RangeObservableCollection<T> : ObservableCollection<T>, IRangeList
	{
		private const string CountString = "Count";
		private const string IndexerName = "Item[]";

		private bool _suppressCollectionChanged;

		// Additional Nr 1: Ninja code to be able to control how events are raised when calling Add/Remove with multiple items.

		/// <summary>Ninja action to take over NotifyCollectionChangedEventHandler</summary>
		private event NotifyCollectionChangedEventHandler _collectionChangedNinja;

		/// <summary>
		/// Fires when the collection is changed, it's overridden to take full control over events raising - to
		/// prevent original one, from the base class to be raised.
		/// </summary>
		public override event NotifyCollectionChangedEventHandler CollectionChanged
		{
			// Handlers are kept in both lists; only the private one is invoked by
			// OnCollectionChanged, so the base event never fires to them directly.
			add
			{
				_collectionChangedNinja += value;
				base.CollectionChanged += value;
			}
			remove
			{
				base.CollectionChanged -= value;
				_collectionChangedNinja -= value;
			}
		}

		public RangeObservableCollection()
		{
		}

		public RangeObservableCollection(IEnumerable<T> data) : base(data)
		{
		}

		#region Overridden methods
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			// Note that I'm taking full control over notifications
			// so I'm not calling base.OnCollectionChanged.
			// Instead I know that I'm using Ninja action, so I need to implement
			// BlockReentrancy.
			if (!_suppressCollectionChanged)
			{
				// Handlers run inside BlockReentrancy, so a handler that changes this collection
				// with more than one subscriber makes the base class throw.
				var handlers = _collectionChangedNinja;
				if (handlers != null)
				{
					using (BlockReentrancy())
					{
						handlers(this, e);
					}
				}
			}
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			// While suppressed, Count and Item[] notifications from single-item base operations
			// are dropped and raised once afterwards.
			if (!_suppressCollectionChanged)
			{
				base.OnPropertyChanged(e);
			}
		}

		/// <summary>
		/// Call it when you're modifying some bigger part of a collection
		/// while being sure that values are different.
		/// Firstly, it doesn't check for each element of removedItems collection weather
		/// it's different from the newItems.
		/// Secondly instead of raising multiple events, it raises only two.
		/// </summary>
		/// <param name="e">Originating event (with all NewItems - added...)</param>
		protected virtual void OnCollectionChangedMultiItem(NotifyCollectionChangedEventArgs e)
		{
			NotifyCollectionChangedEventHandler handlers = _collectionChangedNinja;
			RangeObservableCollectionHelper.SendCollectionChangedEventToHandlersButApplyTreatmentForCollectionViewSource(this, e, handlers);
		}


		/// <summary>
		/// An empty collection returns without raising any event.
		/// </summary>
		protected override void ClearItems()
		{
			if (Count == 0)
				return;
			// The items are copied before clearing so the notification can carry them.
			var oldItems = new List<T>(this);
			_suppressCollectionChanged = true;
			base.ClearItems();
			_suppressCollectionChanged = false;

			// Property notifications go out before the collection event, matching the base class
			// order.
			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);
			OnCollectionChangedMultiItem(new ClearRangeNotifyCollectionChangedEventArgs(oldItems));
		}

		#endregion

		#region Our own implementations

		public void Add(IEnumerable<T> toAdd)
		{
			// Passing the collection itself would enumerate it while adding to it.
			if (this == toAdd)
			{
				throw new Exception("Invalid operation. This would result in iterating over a collection as it is being modified.");
			}

			// The source is materialized once, so a lazy sequence is not evaluated twice.
			var list = toAdd as IList<T> ?? toAdd.ToList();
			_suppressCollectionChanged = true;
			foreach (var item in list)
			{
				base.Add(item);
			}
			_suppressCollectionChanged = false;

			OnPropertyChanged(CountString);
			OnPropertyChanged(IndexerName);

			// The payload is a copy, so later changes to the caller's list do not alter the event.
			OnCollectionChangedMultiItem(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
				new List<T>(list)));
		}

		public void Remove(IEnumerable<T> itemsToRemove)
		{
			if (this == itemsToRemove)
			{
				throw new Exception("Invalid operation. This would result in iterating over a collection as it is being modified.");
			}

			_suppressCollectionChanged = true;
			// Remove acts as the filter, so only items actually found end up in the event; unknown
			// items are skipped silently.
			List<T> actualyRemoved = itemsToRemove.Where(Remove).ToList();
			_suppressCollectionChanged = false;

			// Nothing is raised when no item was removed.
			if (actualyRemoved.Count > 0)
			{
				OnPropertyChanged(CountString);
				OnPropertyChanged(IndexerName);

				OnCollectionChangedMultiItem(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, actualyRemoved));
			}
		}

		void IRangeList.Add(System.Collections.IEnumerable items)
		{
			Add(items.Cast<T>());
		}

		void IRangeList.Remove(System.Collections.IEnumerable items)
		{
			Remove(items.Cast<T>());
		}

		private void OnPropertyChanged(string propertyName)
		{
			// This will get rerouted to logic above...
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}

	public static class RangeObservableCollectionHelper
	{
		/// <summary>
		/// Handlers owned by an ICollectionView get single-item events, because views reject
		/// multi-item Add and Remove; all other handlers get the range event unchanged.
		/// </summary>
		public static void SendCollectionChangedEventToHandlersButApplyTreatmentForCollectionViewSource(object sender, NotifyCollectionChangedEventArgs e, NotifyCollectionChangedEventHandler handlers)
		{
			if (handlers == null)
				return;

			foreach (NotifyCollectionChangedEventHandler handler in handlers.GetInvocationList())
			{
				if (handler.Target is ICollectionView)
				{
					// Collection views can't handle range notifications, so they get a reset or one event per item.
					if (e is ClearRangeNotifyCollectionChangedEventArgs)
					{
						// A bulk clear becomes a Reset for views; the view then re-reads the
						// emptied collection.
						handler(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
						continue;
					}

					switch (e.Action)
					{
						case NotifyCollectionChangedAction.Add:
							foreach (object newItem in e.NewItems)
							{
								handler(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem));
							}
							continue;
						case NotifyCollectionChangedAction.Remove:
							foreach (object oldItem in e.OldItems)
							{
								handler(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem));
							}
							continue;
						default:
							// Only actions carrying at most one item can be passed straight to a
							// view.
							if ((e.NewItems != null && e.NewItems.Count > 1) || (e.OldItems != null && e.OldItems.Count > 1))
							{
								throw new NotSupportedException("CollectionChanged on multiple item only supported for Add/Remove. Reset is invalid");
							}
							handler(sender, e);
							continue;
					}
				}

				handler(sender, e);
			}
		}
	}
}
