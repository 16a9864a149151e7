using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Exceptions;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia
{
  /// <summary>
  /// Keeps weak references to every live instance per SqlId, plus a one-minute sliding cache of
  /// strong references to the most recently used one.
  /// </summary>
  internal class CachedTracker : IDisposable
  {
    /// <summary>
    /// Usage example #1: When for instance a plate being calculated in InterplateParameter
    /// (i.e. analyzed via sigmoidal fitting) provides a result
    /// then this result should be tracked by the CachedTracker here so that (in the same application instance)
    /// there is only one unique instance of this result available, which in addition lives as long
    /// as necessary thanks to garbage collection.. 
    /// USAGE EXAMPLE #2: When an algorithm is started and calculations are expected to last longer, especially
    /// if calculated results are grouped by key (i.e. Fnorm-Screen, which is iterated by ligand-concentrations),
    /// then one may want to use Add-operator and create cache entries, especially when instances are being
    /// updated by progress-return values and there's no interested-in value accessor implemented properly. 
    /// </summary>
    /// <param name="renletiaInstanceToBeTracked"></param>
    public void StartTrackingInstance(RenletiaBase renletiaInstanceToBeTracked)
    {
      // Only instances that already have a SqlId can be tracked, because the SqlId is the key in
      // both stores.
      if (renletiaInstanceToBeTracked == null || string.IsNullOrWhiteSpace(renletiaInstanceToBeTracked.SqlId) )
        throw new ArgumentNullException("renletiaInstanceToBeTracked");

      lock (CachedTrackerOperationLock)
      {
        // 1. Update the tracker-cache keeping track of all currently used instances!
        WeakReference<RenletiaBase> trackedItemToBeReplaced = null;
        uint numberOfInstancesAlreadyTrackedForSameItemBeforeHand = 0;
        // GetOrAdd allocates a new list on every call, even when a list for that key already
        // exists; the list that is not stored is discarded.
        List<WeakReference<RenletiaBase>> listOfTrackedOtherInstances =
          _trackerOfInstancesCurrentlyInUse.GetOrAdd(renletiaInstanceToBeTracked.SqlId,
            new List<WeakReference<RenletiaBase>>());
        foreach (var trackedItemWeakRef in listOfTrackedOtherInstances)
        {
          // Upon getting the value from the weak reference, the strong reference of the value is LIFTED,
          // i.e. after using the value once, it may be garbage collected any time again.
          RenletiaBase trackedItem;
          if (trackedItemWeakRef.TryGetTarget(out trackedItem))
          {
            // Adding the same instance twice is ignored, so each list holds at most one weak
            // reference per object.
            if (renletiaInstanceToBeTracked == trackedItem) trackedItemToBeReplaced = trackedItemWeakRef;
            ++numberOfInstancesAlreadyTrackedForSameItemBeforeHand;
          }
        }
        // Dead weak references are never pruned here; only StopTrackingInstance rebuilds the list.
        if (trackedItemToBeReplaced == null) listOfTrackedOtherInstances.Add(new WeakReference<RenletiaBase>(renletiaInstanceToBeTracked));

        // 2. Update the cache, which keep items in strong reference in order to avoid garbage collection in .NET!
        UpdateCachedInstance(renletiaInstanceToBeTracked);

        // The count covers only live instances found before this one, so 0 means this is the first
        // instance for that SqlId.
        if(numberOfInstancesAlreadyTrackedForSameItemBeforeHand > 0)
        TheTraceSource.TraceEvent(TraceEventType.Information, 20000,
          "StartTrackingInstance(): There are now {0} instances being tracked for the same entity: {1}({2})", numberOfInstancesAlreadyTrackedForSameItemBeforeHand+1,
          renletiaInstanceToBeTracked.GetType().Name, renletiaInstanceToBeTracked.SqlId);
      }
    }

    /// <summary>
    /// Removes cache entries for an RenletiaBase-object and stops tracking it as a potentially reused instance.
    /// </summary>
    /// <param name="instanceToStopTracking"></param>
    public void StopTrackingInstance(RenletiaBase instanceToStopTracking)
    {
      lock (CachedTrackerOperationLock)
      {
        // The cache entry is removed even if another instance with the same SqlId is still
        // tracked.
        _cacheOfRecentlyUsedInstances.Remove(instanceToStopTracking.SqlId);

        // An unknown SqlId returns at once, with only the cache removal done.
        if(!_trackerOfInstancesCurrentlyInUse.TryGetValue(instanceToStopTracking.SqlId, out var listWithTrackedOtherInstances)) return;

        // The list is rebuilt instead of edited in place, which also drops references whose
        // targets were collected.
        var newListOfTrackedInstances = new List<WeakReference<RenletiaBase>>();
        foreach (var trackedItemWeakRef in listWithTrackedOtherInstances)
        {
          // Upon getting the value from the weak reference, the strong reference of the value is LIFTED,
          // i.e. after using the value once, it may be garbage collected any time again.
          if (!trackedItemWeakRef.TryGetTarget(out var trackedItem) || instanceToStopTracking == trackedItem) continue;
          newListOfTrackedInstances.Add(trackedItemWeakRef);
        }
        _trackerOfInstancesCurrentlyInUse.AddOrUpdate(instanceToStopTracking.SqlId, newListOfTrackedInstances, (s, list) => newListOfTrackedInstances);
      }
    }

    /// <summary>
    /// Remove then Add ensures the new instance replaces the old entry and restarts its sliding
    /// expiration.
    /// </summary>
    private void UpdateCachedInstance(RenletiaBase renletiaInstanceToBeCached)
    {
      if (renletiaInstanceToBeCached == null || string.IsNullOrWhiteSpace(renletiaInstanceToBeCached.SqlId))
        throw new ArgumentNullException("renletiaInstanceToBeCached");

      lock (CachedTrackerOperationLock)
      {
        _cacheOfRecentlyUsedInstances.Remove(renletiaInstanceToBeCached.SqlId);
        _cacheOfRecentlyUsedInstances.Add(
          renletiaInstanceToBeCached.SqlId,
          renletiaInstanceToBeCached,
          _cachePolicyForRecentlyUsedInstances);
      }
    }

    /// <summary>
    /// Returns the most recent instance accressing with the specified type.
    /// If there are multiple instances of the same type then the last known instance
    /// will be returned, because it has the highest chance of still being up-to-date.
    /// </summary>
    /// <param name="sqlId"></param>
    /// <returns></returns>
    public T Get<T>(string sqlId) where T : RenletiaBase
    {
      if (string.IsNullOrWhiteSpace(sqlId))
        throw new ArgumentNullException("sqlId");

      lock (CachedTrackerOperationLock)
      {
        var cachedRecentlyUsedItem = _cacheOfRecentlyUsedInstances.Get(sqlId) as RenletiaBase;
        // The cache is checked first; a cached instance of the wrong type throws instead of
        // falling back to the tracked list.
        if (cachedRecentlyUsedItem is T) return (T)cachedRecentlyUsedItem;
        if (cachedRecentlyUsedItem != null)
          throw new RenletiaException("CachedTracker.Get(): Tracked RENLETIA instance does not match the requested RENLETIA-type!");

        var listOfTrackedOtherInstances = GetTrackedInstances(sqlId);
        // The last entry in a list is the most recently added instance that is still alive.
        var lastKnownRenletiaInstance = listOfTrackedOtherInstances.LastOrDefault();
        if (lastKnownRenletiaInstance == null) return null;
        // When an instance becomes available during this update, the GC can't remove, because a strong reference is added here!
        UpdateCachedInstance(lastKnownRenletiaInstance);
        if (listOfTrackedOtherInstances.Count > 1) TheTraceSource.TraceEvent(TraceEventType.Information, 20000,
          "StartTrackingInstance(): {0} instances being tracked for the same entity: {1}({2})", listOfTrackedOtherInstances.Count, lastKnownRenletiaInstance.GetType().Name, lastKnownRenletiaInstance.SqlId);
        if (lastKnownRenletiaInstance is T) return (T) lastKnownRenletiaInstance;

        throw new RenletiaException("CachedTracker.Get(): Tracked RENLETIA instance does not match the requested RENLETIA-type!");
      }
    }

    /// <summary>
    /// With no sqlId, all live instances for every key are returned. An unknown sqlId gives an
    /// empty list.
    /// </summary>
    public List<RenletiaBase> GetTrackedInstances(string sqlId = null)
    {
      var result = new List<RenletiaBase>();

      lock (CachedTrackerOperationLock)
      {
        List<WeakReference<RenletiaBase>> listOfTrackedInstances;
        if (sqlId == null) listOfTrackedInstances = _trackerOfInstancesCurrentlyInUse.Values.SelectMany(i=>i).ToList();
        else if (!_trackerOfInstancesCurrentlyInUse.TryGetValue(sqlId, out listOfTrackedInstances)) return result;

        foreach (var trackedItemWeakRef in listOfTrackedInstances)
        {
          RenletiaBase trackedItem;
          // Upon getting the value from the weak reference, the strong reference of the value is LIFTED,
          // i.e. directly afterwards the value available may be garbage collected already.
          if (trackedItemWeakRef.TryGetTarget(out trackedItem)) result.Add(trackedItem);
        }
      }
      return result;
    }

    private readonly ConcurrentDictionary<string, List<WeakReference<RenletiaBase>>> _trackerOfInstancesCurrentlyInUse =
      new ConcurrentDictionary<string, List<WeakReference<RenletiaBase>>>();

    private readonly MemoryCache _cacheOfRecentlyUsedInstances = new MemoryCache(Guid.NewGuid().ToString());
    /// <summary>
    /// Every entry is dropped after one minute without access; after that only weak references keep
    /// it findable.
    /// </summary>
    private readonly CacheItemPolicy _cachePolicyForRecentlyUsedInstances = new CacheItemPolicy {SlidingExpiration = TimeSpan.FromMinutes(1)};

    /// <summary>
    /// Removes all items in the <see cref="_cacheOfRecentlyUsedInstances"/> and returns the amount of elements being removed.
    /// </summary>
    /// <returns></returns>
    public uint EvictWholeCacheOfRecentInstances()
    {
      lock (CachedTrackerOperationLock)
      {
        TheTraceSource.TraceEvent(TraceEventType.Verbose, 20000,
          $"About to clear all items in the {nameof(_cacheOfRecentlyUsedInstances)}");

        uint count = 0;
        // Entries are removed while the cache is being enumerated; MemoryCache's enumerator works
        // on a snapshot, so this does not throw.
        foreach (KeyValuePair<string, object> cacheItem in _cacheOfRecentlyUsedInstances)
        {
          ++count;
          _cacheOfRecentlyUsedInstances.Remove(cacheItem.Key);
        }

        return count;
      }
    }

    /// <summary>
    /// Public so that callers can hold this lock across several operations; every method here also
    /// takes it.
    /// </summary>
    public readonly object CachedTrackerOperationLock = new object();

    public void Dispose()
    {
      _cacheOfRecentlyUsedInstances.Dispose();
    }
  }
}
