/*
 * Keeps design-time objects grouped by GUID, with at most one object per type in each group and
 * every access guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class DesignTimeObjectBucket
    {
        private readonly Dictionary<Guid, List<object>> _objectBuckets = new Dictionary<Guid, List<object>>();
        private readonly object _lockObject = new object();

        public void Register<T>(Guid designTimeInstanceID, T projectModel)
        {
            lock (_lockObject)
            {
                List<object> bucket;

                if (!_objectBuckets.TryGetValue(designTimeInstanceID, out bucket))
                {
                    bucket = new List<object>();
                    _objectBuckets[designTimeInstanceID] = bucket;
                }

                // OfType also matches derived types, so an object of a subtype of T already in the
                // bucket blocks the registration and throws.
                if (bucket.OfType<T>().Any())
                {
                    throw new InvalidOperationException("Bad luck... Try again");
                }

                bucket.Add(projectModel);
            }
        }

        public T Get<T>(Guid designTimeInstanceID)
        {
            lock (_lockObject)
            {
                // Throws if the ID was never registered, and Single throws unless exactly one
                // object of type T is in the bucket.
                return _objectBuckets[designTimeInstanceID].OfType<T>().Single();
            }
        }

        public void UnregisterID(Guid designTimeInstanceID)
        {
            lock (_lockObject)
            {
                _objectBuckets.Remove(designTimeInstanceID);
            }
        }
    }
}
