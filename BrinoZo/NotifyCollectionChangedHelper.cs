using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BrinoZo
{
  /// <summary>
  /// Helper class to bind an INotifyCollectionChanged to an Action.
  /// </summary>
  /// <typeparam name="T">Type of the collection.</typeparam>
  public class NotifyCollectionChangedHelper<T> : IDisposable
  {
    /// <summary>
    /// Delegate that receive a single element of the collection changed.
    /// </summary>
    /// <param name="element">Element of the collection that have been changed.</param>
    public delegate void AddOrRemoveElementDelegate(T element);

    /// <summary>
    /// Only one callback pair is set, single-item or multiple-item, depending on the constructor
    /// used. The other pair stays null.
    /// </summary>
    readonly bool _supportResetAction;
    readonly INotifyCollectionChanged _notifyCollectionChanged;
    readonly Action<T> _addAction;
    readonly Action<T> _removeAction;
    readonly Action<System.Collections.Generic.IEnumerable<T>> _addMultipleAction;
    readonly Action<System.Collections.Generic.IEnumerable<T>> _removeMultipleAction;

    private NotifyCollectionChangedHelper(INotifyCollectionChanged notifyCollectionChanged, Action<T> addAction,
      Action<T> removeAction)
    {
      _notifyCollectionChanged = notifyCollectionChanged;
      _addAction = addAction;
      _removeAction = removeAction;
      // The collection keeps a reference to this helper through the handler until Dispose
      // unsubscribes it.
      _notifyCollectionChanged.CollectionChanged += NotifyCollectionChangedOnCollectionChanged;
      // Reset is tolerated with a remove callback only when the source is an ICollectionView.
      _supportResetAction = notifyCollectionChanged is ICollectionView;
    }

    private NotifyCollectionChangedHelper(INotifyCollectionChanged notifyCollectionChanged,
      Action<System.Collections.Generic.IEnumerable<T>> addAction, Action<System.Collections.Generic.IEnumerable<T>> removeAction)
    {
      _notifyCollectionChanged = notifyCollectionChanged;
      _addMultipleAction = addAction;
      _removeMultipleAction = removeAction;
      _notifyCollectionChanged.CollectionChanged += NotifyCollectionChangedOnCollectionChanged;
      _supportResetAction = notifyCollectionChanged is ICollectionView;
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper.
    /// </summary>
    /// <param name="notifyCollectionChanged">INotifyCollectionChanged changed to monitor.</param>
    /// <param name="addAction">Callback for newly inserted elements.</param>
    /// <param name="removeAction">If <paramref name="notifyCollectionChanged"/> types is a <see cref="CollectionView"/>, this callback is never called.</param>
    public static NotifyCollectionChangedHelper<T> Create(INotifyCollectionChanged notifyCollectionChanged, Action<T> addAction,
      Action<T> removeAction = null)
    {
      // A null removeAction means removals are ignored and Reset never throws.
      return new NotifyCollectionChangedHelper<T>(notifyCollectionChanged, addAction, removeAction);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper.
    /// </summary>
    /// <param name="notifyCollectionChanged">INotifyCollectionChanged changed to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <param name="removeAction">If <paramref name="notifyCollectionChanged"/> types is a <see cref="CollectionView"/>, this callback is never called.</param>
    public static NotifyCollectionChangedHelper<T> Create(INotifyCollectionChanged notifyCollectionChanged,
      Action<System.Collections.Generic.IEnumerable<T>> addAction, Action<System.Collections.Generic.IEnumerable<T>> removeAction = null)
    {
      return new NotifyCollectionChangedHelper<T>(notifyCollectionChanged, addAction, removeAction);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted elements.</param>
    /// <remarks>A removeAction isn't required because Clear isn't supported.</remarks>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ObservableCollection<T> observableEnumerable,
      Action<T> addAction)
    {
      // addAction runs for the current elements before subscribing, so elements the callback
      // itself adds are not reported again.
      observableEnumerable.ForEach(addAction);

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, null);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted elements.</param>
    /// <param name="removeAction">Callback for newly removed elements.</param>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ObservableCollection<T> observableEnumerable,
      Action<T> addAction, Action<T> removeAction)
    {
      observableEnumerable.ForEach(addAction);

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, removeAction);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <remarks>A removeAction isn't required because Clear isn't supported.</remarks>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ObservableCollection<T> observableEnumerable,
      Action<System.Collections.Generic.IEnumerable<T>> addAction)
    {
      // The batch callback is skipped for an empty collection. Otherwise it receives the live
      // collection itself.
      if (observableEnumerable.Count > 0)
      {
        addAction.Invoke(observableEnumerable);
      }

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, null);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <param name="removeAction">Callback for newly removed elements.</param>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ObservableCollection<T> observableEnumerable,
      Action<System.Collections.Generic.IEnumerable<T>> addAction, Action<System.Collections.Generic.IEnumerable<T>> removeAction)
    {
      if (observableEnumerable.Count > 0)
      {
        addAction.Invoke(observableEnumerable);
      }

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, removeAction);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <remarks>A removeAction isn't required because Clear isn't supported.</remarks>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ReadOnlyObservableCollection<T> observableEnumerable,
      Action<T> addAction)
    {
      if (observableEnumerable.Count > 0)
      {
        observableEnumerable.ForEach(addAction);
      }

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, null);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <param name="removeAction">Callback for newly removed elements.</param>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ReadOnlyObservableCollection<T> observableEnumerable,
      Action<T> addAction, Action<T> removeAction)
    {
      observableEnumerable.ForEach(addAction);

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, removeAction);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <remarks>A removeAction isn't required because Clear isn't supported.</remarks>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ReadOnlyObservableCollection<T> observableEnumerable,
      Action<System.Collections.Generic.IEnumerable<T>> addAction)
    {
      if (observableEnumerable.Count > 0)
      {
        addAction.Invoke(observableEnumerable);
      }

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, null);
    }

    /// <summary>
    /// Creates a NotifyCollectionChangedHelper and calls <paramref name="addAction"/> for existing elements.
    /// </summary>
    /// <param name="observableEnumerable">ObservableCollection to monitor.</param>
    /// <param name="addAction">Callback for newly inserted multiple elements.</param>
    /// <param name="removeAction">Callback for newly removed elements.</param>
    public static NotifyCollectionChangedHelper<T> CreateAndAdd(ReadOnlyObservableCollection<T> observableEnumerable,
      Action<System.Collections.Generic.IEnumerable<T>> addAction, Action<System.Collections.Generic.IEnumerable<T>> removeAction)
    {
      if (observableEnumerable.Count > 0)
      {
        addAction.Invoke(observableEnumerable);
      }

      return new NotifyCollectionChangedHelper<T>(observableEnumerable, addAction, removeAction);
    }

    private void NotifyCollectionChangedOnCollectionChanged(object sender,
      NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
    {
      // Move falls to the default case and is ignored. Replace reports the new items before the
      // old ones.
      switch (notifyCollectionChangedEventArgs.Action)
      {
        case NotifyCollectionChangedAction.Add:
        case NotifyCollectionChangedAction.Remove:
        case NotifyCollectionChangedAction.Replace:
          {
            if (notifyCollectionChangedEventArgs.NewItems != null)
            {
              // The single-item callback takes precedence. The multiple-item one is used only when
              // the helper was built with it.
              if (_addAction != null)
              {
                // Cast throws InvalidCastException if an item is not a T.
                notifyCollectionChangedEventArgs.NewItems.Cast<T>().ForEach(_addAction);
              }
              else if (_addMultipleAction != null)
              {
                // Cast is lazy, so items are cast only when the callback enumerates the sequence,
                // and it reads the event's own list.
                _addMultipleAction.Invoke(notifyCollectionChangedEventArgs.NewItems.Cast<T>());
              }
            }
            if (notifyCollectionChangedEventArgs.OldItems != null)
            {
              if (_removeAction != null)
              {
                // Each old item is reported one by one, in the order of OldItems.
                notifyCollectionChangedEventArgs.OldItems.Cast<T>().ForEach(_removeAction);
              }
              else if (_removeMultipleAction != null)
              {
                _removeMultipleAction.Invoke(notifyCollectionChangedEventArgs.OldItems.Cast<T>());
              }
            }
            break;
          }
        case NotifyCollectionChangedAction.Reset:
          {
            // Reset carries no old items, so a remove callback could not learn what was removed.
            // For plain collections this throws instead.
            if (_removeAction != null || _removeMultipleAction != null)
            {
              // The exception propagates out of whatever call raised Reset on the collection, such
              // as Clear.
              if (_supportResetAction == false)
                throw new NotSupportedException("Calling \"Reset\" on an ObservableCollection monitored by a NotifyCollectionChangedHelper is not supported.\nPlease use a NoResetObservableCollection or a RangeObservableCollection instead");
            }
            break;
          }
        default:
          {
            break;
          }
      }
    }

    /// <summary>
    /// Takes care of detaching from the INotifyCollectionChanged collection changed monitored.
    /// </summary>
    public void Dispose()
    {
      // Unsubscribes the handler added in the constructor, so callbacks stop after this.
      _notifyCollectionChanged.CollectionChanged -= NotifyCollectionChangedOnCollectionChanged;
    }
  }

  /// <summary>
  /// Same as <see cref="NotifyCollectionChangedHelper{T}"/> but allow to store a user defined object and keep track of it.
  /// </summary>
  public class NotifyCollectionChangedHelperWithOwner<TOwner, T> : IDisposable
  {
    /// <summary>
    /// The owner is passed as the first argument to every callback.
    /// </summary>
    readonly TOwner _collectionOwner;
    readonly Action<TOwner, T> _addAction;
    readonly Action<TOwner, T> _removeAction;
    readonly Action<TOwner, System.Collections.Generic.IEnumerable<T>> _addMultipleAction;
    readonly Action<TOwner, System.Collections.Generic.IEnumerable<T>> _removeMultipleAction;
    readonly NotifyCollectionChangedHelper<T> _collectionChangedHelper;

    /// <summary>
    /// Initializes a new instance of the <see cref="NotifyCollectionChangedHelperWithOwner{TCollectionOwnerType,TCollectionData}"/> class.
    /// </summary>
    /// <param name="collectionOwner">Object that monitors this collection.</param>
    /// <param name="notifyCollectionChanged">The collection to monitor.</param>
    /// <param name="addAction">Callback for newly added elements.</param>
    public NotifyCollectionChangedHelperWithOwner(TOwner collectionOwner, INotifyCollectionChanged notifyCollectionChanged, Action<TOwner, T> addAction)
    {
      _collectionOwner = collectionOwner;
      _addAction = addAction;

      // Without a remove callback, removals and Reset are ignored.
      _collectionChangedHelper = NotifyCollectionChangedHelper<T>.Create(notifyCollectionChanged, OnNewItem);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NotifyCollectionChangedHelperWithOwner{TCollectionOwnerType,TCollectionData}"/> class.
    /// </summary>
    /// <param name="collectionOwner">Object that monitors this collection.</param>
    /// <param name="notifyCollectionChanged">The collection to monitor.</param>
    /// <param name="addAction">Callback for newly added elements.</param>
    /// <param name="removeAction">Callback for elements that are removed.</param>
    public NotifyCollectionChangedHelperWithOwner(TOwner collectionOwner, INotifyCollectionChanged notifyCollectionChanged, Action<TOwner, T> addAction, Action<TOwner, T> removeAction)
    {
      _collectionOwner = collectionOwner;
      _addAction = addAction;
      _removeAction = removeAction;

      _collectionChangedHelper = NotifyCollectionChangedHelper<T>.Create(notifyCollectionChanged, OnNewItem, OnRemovedItem);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NotifyCollectionChangedHelperWithOwner{TCollectionOwnerType,TCollectionData}"/> class.
    /// </summary>
    /// <param name="collectionOwner">Object that monitors this collection.</param>
    /// <param name="notifyCollectionChanged">The collection to monitor.</param>
    /// <param name="addAction">Callback for newly added multiple elements.</param>
    public NotifyCollectionChangedHelperWithOwner(TOwner collectionOwner, INotifyCollectionChanged notifyCollectionChanged,
      Action<TOwner, System.Collections.Generic.IEnumerable<T>> addAction)
    {
      _collectionOwner = collectionOwner;
      _addMultipleAction = addAction;

      // Without a remove callback, removals and Reset are ignored.
      _collectionChangedHelper = NotifyCollectionChangedHelper<T>.Create(notifyCollectionChanged, OnNewItems);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NotifyCollectionChangedHelperWithOwner{TCollectionOwnerType,TCollectionData}"/> class.
    /// </summary>
    /// <param name="collectionOwner">Object that monitors this collection.</param>
    /// <param name="notifyCollectionChanged">The collection to monitor.</param>
    /// <param name="addAction">Callback for newly added multiple elements.</param>
    /// <param name="removeAction">Callback for elements that are removed.</param>
    public NotifyCollectionChangedHelperWithOwner(TOwner collectionOwner, INotifyCollectionChanged notifyCollectionChanged,
      Action<TOwner, System.Collections.Generic.IEnumerable<T>> addAction, Action<TOwner, System.Collections.Generic.IEnumerable<T>> removeAction)
    {
      _collectionOwner = collectionOwner;
      _addMultipleAction = addAction;
      _removeMultipleAction = removeAction;

      _collectionChangedHelper = NotifyCollectionChangedHelper<T>.Create(notifyCollectionChanged, OnNewItems, OnRemovedItems);
    }

    /// <summary>
    /// Gets the 'TCollectionOwnerType' object specified as the 'Owner' in the constructor.
    /// </summary>
    public TOwner CollectionOwner
    {
      get { return _collectionOwner; }
    }

    private void OnNewItem(T obj)
    {
      _addAction(_collectionOwner, obj);
    }

    private void OnRemovedItem(T obj)
    {
      // This wrapper is registered only by the constructor that receives removeAction.
      _removeAction(_collectionOwner, obj);
    }

    private void OnNewItems(System.Collections.Generic.IEnumerable<T> objects)
    {
      _addMultipleAction(_collectionOwner, objects);
    }

    private void OnRemovedItems(System.Collections.Generic.IEnumerable<T> objects)
    {
      // The null check covers a missing remove callback.
      if (_removeMultipleAction != null)
        _removeMultipleAction(_collectionOwner, objects);
    }

    /// <summary>
    /// Must be call to detach from the NotifyCollectionChanged changed monitored.
    /// </summary>
    public void Dispose()
    {
      // Only the inner helper is detached, and the owner reference stays held.
      _collectionChangedHelper.Dispose();
    }
  }
}
