/*
 * Mirrors one collection into another by applying each source CollectionChanged event, converted
 * through a translation delegate, to the target list; the first constructor also mirrors target
 * changes back into the source. All constructors end in the four-argument one, which stores the
 * target and delegate, picks an items mapper, subscribes to the source and, when a source sequence
 * is given, fills the target from it. Both event handlers go through the static
 * ApplyCollectionChangedEvents with a mapper view for their direction. They share one
 * SynchronizingObject flag, which is raised while a write is in progress so the echoed event from
 * the written collection is ignored instead of being applied back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;

namespace BrinoZo
{

  /// <summary>
  /// Synchronizes two collections around the translation functions provided.
  /// </summary>
  public class CollectionSynchronizer<S, T> : IDisposable
  {
    /// <summary>
    /// Null when the instance is built from a source that is only INotifyCollectionChanged or
    /// ReadOnlyObservableCollection; only the two-way constructor sets it, as the destination for
    /// target-to-source changes.
    /// </summary>
    private readonly ObservableCollection<S> _sourceCollection;
    /// <summary>
    /// Event source for source-side changes, unsubscribed in Dispose.
    /// </summary>
    private readonly INotifyCollectionChanged _sourceCollectionChanged;
    /// <summary>
    /// Set only by the two-way constructor and unsubscribed in Dispose only when
    /// _targetToSourceDelegate is set, which happens in the same constructor.
    /// </summary>
    private readonly ObservableCollection<T> _targetAsObservableCollection;
    private readonly IList<T> _targetList;
    private readonly Func<T, S> _targetToSourceDelegate;
    private readonly Func<S, T> _sourceToTargetDelegate;
    /// <summary>
    /// Shared re-entrancy guard: every write path raises IsSynchronizing before touching a
    /// collection and lowers it afterwards, so the CollectionChanged raised by that write returns
    /// at the guard in ApplyCollectionChangedEvents.
    /// </summary>
    private readonly SynchronizingObject _synchronizingObject = new SynchronizingObject();

    protected SynchronizingObject SynchronizingObject
    {
      get { return _synchronizingObject; }
    }

    /// <summary>
    /// Records which source item produced which target item; multi-item removals and Replace use it
    /// to find counterparts.
    /// </summary>
    private readonly IItemsSynchronizerMapper<S, T> _itemsMapper;
    protected IItemsSynchronizerMapper<S, T> ItemsMapper
    {
      get { return _itemsMapper; }
    }

   
    /// <summary>
    /// Two-way form: the chained constructors already subscribe to the source and fill the target
    /// from it before this body's argument checks run; this body then adds the reverse
    /// subscription.
    /// </summary>
    public CollectionSynchronizer(ObservableCollection<S> sourceCollection,
      ObservableCollection<T> targetCollection,
      Func<S, T> sourceToTargetDelegate,
      Func<T, S> targetToSourceDelegate)
      : this(sourceCollection, targetCollection, sourceToTargetDelegate)
    {
      if (sourceCollection == null)
      {
        throw new ArgumentNullException("sourceCollection");
      }

      if (targetCollection == null)
      {
        throw new ArgumentNullException("targetCollection");
      }

      if (sourceToTargetDelegate == null)
      {
        throw new ArgumentNullException("sourceToTargetDelegate");
      }

      if (targetToSourceDelegate == null)
      {
        throw new ArgumentNullException("targetToSourceDelegate");
      }

      this._sourceCollection = sourceCollection;
      this._targetAsObservableCollection = targetCollection;
      this._targetToSourceDelegate = targetToSourceDelegate;
      this._targetAsObservableCollection.CollectionChanged += TargetCollectionOnCollectionChanged;
    }

       
    public CollectionSynchronizer(ObservableCollection<S> sourceCollection,
      IList<T> targetList,
      Func<S, T> sourceToTargetDelegate)
      : this(sourceCollection, sourceCollection, targetList, sourceToTargetDelegate)
    {
    }

    public CollectionSynchronizer(ReadOnlyObservableCollection<S> sourceCollection,
      IList<T> targetList,
      Func<S, T> sourceToTargetDelegate)
      : this(sourceCollection, sourceCollection, targetList, sourceToTargetDelegate)
    {
    }

    public CollectionSynchronizer(INotifyCollectionChanged sourceCollectionChanged,
      IList<T> targetList,
      Func<S, T> sourceToTargetDelegate)
      : this(null, sourceCollectionChanged, targetList, sourceToTargetDelegate)
    {
    }

    /// <summary>
    /// Main constructor; sourceList may be null, in which case the target is left untouched until
    /// the first source event.
    /// </summary>
    public CollectionSynchronizer(IEnumerable<S> sourceList,
      INotifyCollectionChanged sourceCollectionChanged,
      IList<T> targetList,
      Func<S, T> sourceToTargetDelegate)
    {
      Trace.Assert(sourceCollectionChanged != null);
      Trace.Assert(targetList != null);
      Trace.Assert(sourceToTargetDelegate != null);

      this._sourceCollectionChanged = sourceCollectionChanged;
      this._targetList = targetList;
      this._sourceToTargetDelegate = sourceToTargetDelegate;

      // The indexed mapper is chosen when either side is a range collection; otherwise DummyMapper
      // is used.
      if (sourceCollectionChanged is RangeObservableCollection<S>
        || targetList is RangeObservableCollection<T>
        || sourceCollectionChanged is ReadOnlyRangeObservableCollection<S>
        || targetList is ReadOnlyRangeObservableCollection<T>)
        this._itemsMapper = new IndexedItemsSynchronizerMapper<S, T>();
      else
        this._itemsMapper = new DummyMapper<S, T>();

      // Subscribing before the initial fill means the fill's own events on the target are screened
      // by the flag, not by subscription order.
      _sourceCollectionChanged.CollectionChanged += SourceCollectionOnCollectionChanged;
      if (sourceList != null)
        this.InitializeTargetFromSource(sourceList.ToList());
    }

    /// <summary>
    /// Applies one event in the origin-to-destination direction; the same method serves both
    /// directions because the caller passes a mapper view and delegate matching that direction.
    /// </summary>
    protected static void ApplyCollectionChangedEvents<TOrigin, TDestination>(NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs,
      IList<TDestination> destinationList,
      IOriginToDestinationMapper<TOrigin, TDestination> itemsMapper,
      SynchronizingObject isSynchronizingFlag)
    {

      // Stops echoes: an event raised by our own write to the other collection arrives here while
      // the flag is still set.
      if (isSynchronizingFlag.IsSynchronizing)
        return;

      switch (notifyCollectionChangedEventArgs.Action)
      {
        case NotifyCollectionChangedAction.Add:
          // The mapper pairs are recorded before insertion, so later Remove and Replace events can
          // find these destination items.
          var sourceItems = notifyCollectionChangedEventArgs.NewItems.Cast<TOrigin>().ToList();
          var addedItems = sourceItems.Select(sourceItem => itemsMapper.FactoryDelegate(sourceItem)).ToList();
          itemsMapper.AddOriginToDestinationRange(sourceItems, addedItems);
          InsertItemsToCollection(addedItems, destinationList, notifyCollectionChangedEventArgs.NewStartingIndex, isSynchronizingFlag);
          break;

        // Remove raises the flag inside HandleItemRemoval.
        case NotifyCollectionChangedAction.Remove:
          HandleItemRemoval(notifyCollectionChangedEventArgs.OldStartingIndex, notifyCollectionChangedEventArgs.OldItems, destinationList, itemsMapper, isSynchronizingFlag);
          break;

        case NotifyCollectionChangedAction.Move:
          isSynchronizingFlag.IsSynchronizing = true;

          // ObservableCollection gets a single Move call; other lists get a remove-then-insert,
          // which reaches the same final order.
          var moveableCollection = destinationList as ObservableCollection<TDestination>;
          if (moveableCollection != null)
            moveableCollection.Move(notifyCollectionChangedEventArgs.OldStartingIndex, notifyCollectionChangedEventArgs.NewStartingIndex);
          else
          {
            TDestination item = destinationList[notifyCollectionChangedEventArgs.OldStartingIndex];
            destinationList.RemoveAt(notifyCollectionChangedEventArgs.OldStartingIndex);
            destinationList.Insert(notifyCollectionChangedEventArgs.NewStartingIndex, item);
          }

          isSynchronizingFlag.IsSynchronizing = false;
          break;

        case NotifyCollectionChangedAction.Replace:
        {
          isSynchronizingFlag.IsSynchronizing = true;

          // Only the first new and first old item are used, and the destination slot is addressed
          // by NewStartingIndex.
          var sourceItem = notifyCollectionChangedEventArgs.NewItems.Cast<TOrigin>().First();
          var destinationItem = itemsMapper.FactoryDelegate(sourceItem);
          itemsMapper.RemoveOrigin(notifyCollectionChangedEventArgs.OldItems.Cast<TOrigin>().First());
          itemsMapper.AddOriginToDestinationRange(new List<TOrigin> { sourceItem }, new List<TDestination> { destinationItem });
          destinationList[notifyCollectionChangedEventArgs.NewStartingIndex] = destinationItem;
          isSynchronizingFlag.IsSynchronizing = false;
          break;
        }

        // Reset clears the destination and all mapper pairs; no items are copied back from the
        // origin here.
        case NotifyCollectionChangedAction.Reset:
          isSynchronizingFlag.IsSynchronizing = true;
          destinationList.Clear();
          itemsMapper.Clear();
          isSynchronizingFlag.IsSynchronizing = false;
          break;
      }
    }

    /// <summary>
    /// Appends when index equals Count or is -1 (event without position); otherwise inserts in
    /// reverse at one fixed index so the original order is kept, e.g. items [a,b] at index 1 into
    /// [x,y]: b gives [x,b,y], then a gives [x,a,b,y].
    /// </summary>
    private static void InsertItemsToCollection<TItem>(IEnumerable<TItem> items, IList<TItem> collection, int index, SynchronizingObject synchronizingObject)
    {
      synchronizingObject.IsSynchronizing = true;

      if (collection.Count == index || index == -1)
      {
        var addableCollection = collection as RangeObservableCollection<TItem>;
        if (addableCollection != null)
          addableCollection.Add(items);
        else
          items.ForEach(collection.Add);
      }
      else
        items.Reverse().ForEach((item) => collection.Insert(index, item));

      synchronizingObject.IsSynchronizing = false;
    }

    /// <summary>
    /// Removes the destination counterparts of removedItems; a single item with a known index is
    /// removed by position, anything else by looking up each counterpart.
    /// </summary>
    private static void HandleItemRemoval<TOrigin, TDestination>(int eventArgsRemovalIndex,
      System.Collections.IList removedItems,
      IList<TDestination> destinationList,
      IOriginToDestinationMapper<TOrigin, TDestination> itemMapper,
      SynchronizingObject synchronizingObject)
    {
      synchronizingObject.IsSynchronizing = true;

      if (removedItems.Count == 1 && eventArgsRemovalIndex >= 0)
      {
        destinationList.RemoveAt(eventArgsRemovalIndex);
        itemMapper.RemoveOrigin((TOrigin)removedItems[0]);
      }
      else
      {
        var removedItemsIterator = removedItems.Cast<TOrigin>();
        var removedItemsList = new List<TDestination>(removedItems.Count);
        foreach (var removedItem in removedItemsIterator)
        {
          // The counterpart is looked up before RemoveOrigin deletes its mapping, so this order
          // matters.
          var removedDestinationItem = itemMapper.GetDestinationFromOrigin(removedItem);
          removedItemsList.Add(removedDestinationItem);
          itemMapper.RemoveOrigin(removedItem);
        }

        var removableCollection = destinationList as RangeObservableCollection<TDestination>;
        if (removableCollection != null)
          removableCollection.Remove(removedItemsList);
        else
          removedItemsList.ForEach((removedDestinationItem) => destinationList.Remove(removedDestinationItem));
      }

      synchronizingObject.IsSynchronizing = false;
    }

    /// <summary>
    /// Replaces the target contents with translated copies of the source snapshot, recording each
    /// source-target pair in the mapper, all under the flag so the target's own Clear and Add
    /// events are ignored.
    /// </summary>
    private void InitializeTargetFromSource(ICollection<S> sourceElements)
    {
      SynchronizingObject.IsSynchronizing = true;
      _targetList.Clear();

      List<T> destinationElements = sourceElements.Select(sourceItem => _sourceToTargetDelegate(sourceItem)).ToList();

      _itemsMapper.AddSourceToTargetRange(sourceElements, destinationElements);

      var addableCollection = _targetList as RangeObservableCollection<T>;
      if (addableCollection != null)
        addableCollection.Add(destinationElements);
      else
        destinationElements.ForEach(_targetList.Add);

      this.SynchronizingObject.IsSynchronizing = false;
    }

    private void SourceCollectionOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // The factory wraps the shared mapper for the source-to-target direction with the forward
      // delegate.
      ApplyCollectionChangedEvents(e, _targetList, OriginToDestinationMapperFactory<S, T>.GetSourceToDestinationMapper(_itemsMapper, _sourceToTargetDelegate), _synchronizingObject);
    }
    private void TargetCollectionOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Same path in reverse: target changes are translated by the backward delegate and written
      // into _sourceCollection.
      ApplyCollectionChangedEvents(e, _sourceCollection, OriginToDestinationMapperFactory<S, T>.GetDestinationToSourceMapper(ItemsMapper, _targetToSourceDelegate), SynchronizingObject);
    }

    private bool _isDisposed;
    /// <summary>
    /// Idempotent through _isDisposed; detaches the handlers so neither collection keeps calling
    /// into this instance.
    /// </summary>
    public virtual void Dispose()
    {
      if (!_isDisposed)
      {
        _sourceCollectionChanged.CollectionChanged -= SourceCollectionOnCollectionChanged;
        _isDisposed = true;

        if (_targetToSourceDelegate != null)
          _targetAsObservableCollection.CollectionChanged -= TargetCollectionOnCollectionChanged;
      }
    }

  }
}
