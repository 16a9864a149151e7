using System;
using System.Collections.Specialized;

namespace BrinoZo.Collections
{
    /// <summary>
    /// Watches a collection and disposes items as they are removed from it; disposing this instance
    /// stops the watching.
    /// </summary>
    public class CollectionItemDisposer : IDisposable
    {
        private readonly NotifyCollectionChangedHelper<IDisposable> _collectionMonitor;

        public CollectionItemDisposer(INotifyCollectionChanged collectionToDisposeRemovedItems)
        {
            // Null means nothing is done for added items; only removals are handled.
            _collectionMonitor = NotifyCollectionChangedHelper<IDisposable>.Create(collectionToDisposeRemovedItems, null,
                                                                                   OnItemRemoved);
        }

        /// <summary>
        /// Monitors the <see cref="INotifyCollectionChanged"/> passed in order to dispose automatically items that are removed from it.
        /// Automatic disposal will be stopped when the passed in object is garbage collected (as tested after the GC release the passed in reference to it)
        /// <para />
        /// This method returns the <see cref="IDisposable"/> of the <see cref="CollectionItemDisposer"/> monitoring instance
        /// </summary>
        public static IDisposable MonitorCollectionToDisposeRemovedItems(
            INotifyCollectionChanged collectionToDisposeRemovedItems)
        {
            // The caller owns the returned instance and must dispose it to stop automatic
            // disposal.
            return new CollectionItemDisposer(collectionToDisposeRemovedItems);
        }

        private static void OnItemRemoved(IDisposable disposable)
        {
            disposable.Dispose();
        }

        public void Dispose()
        {
            _collectionMonitor.Dispose();
        }
    }
}
