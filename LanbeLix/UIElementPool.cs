/*
 * Hands out ready-made UI elements from a concurrent bag and refills the bag during idle time. A
 * DispatcherTimer on the constructing thread's dispatcher tops the pool up once a second, toward
 * PoolObjectPaddingCount or toward extra demand announced through PreparePool, but not past
 * MaxSizeOfPool. GetObject and GetObjectAsync take from the bag, or create an element on the UI
 * dispatcher when the bag is empty; PutObject returns elements. RequestedWildObjects counts
 * elements handed out and not yet returned.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LanbeLix
{
    public class UIElementPool<T> where T : UIElement, new()
    {
        private readonly ConcurrentBag<T> _objects;
        private readonly Func<Task<T>> _objectGenerator;
        private readonly object _lockObjectsToPrepare = new object();
        /// <summary>
        /// Demand announced by PreparePool. Each hand-out and each timer creation uses up one unit,
        /// and the count never drops below zero.
        /// </summary>
        private int _objectsCountRemainingToPrepare;

        public UIElementPool()
        {
            this.PoolObjectPaddingCount = 50;
            this.MaxSizeOfPool = 5000;
            this.RequestedWildObjects = 0;
            this._objects = new ConcurrentBag<T>();
            this._objectGenerator = CreateRenderableSeries;

            var dispatcherTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
            dispatcherTimer.Tick += this.CreatorTimerOnTick;
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            dispatcherTimer.Start();
        }

        #region Public Members

        public int PoolObjectPaddingCount { get; set; }

        public int PoolSize { get { return this._objects.Count; } }

        public int MaxSizeOfPool { get; set; }

        public int RequestedWildObjects { get; private set; }

        public T GetObject()
        {
            this.RequestedWildObjects++;

            lock (this._lockObjectsToPrepare)
            {
                if (this._objectsCountRemainingToPrepare > 0)
                {
                    this._objectsCountRemainingToPrepare--;
                }
            }

            T item;
            if (this._objects.TryTake(out item))
            {
                return item;
            }

            // Blocking on Result does not deadlock on the UI thread, because the generator then
            // returns an already completed task.
            return this._objectGenerator().Result;
        }

        public Task<T> GetObjectAsync()
        {
            this.RequestedWildObjects++;

            lock (this._lockObjectsToPrepare)
            {
                if (this._objectsCountRemainingToPrepare > 0)
                {
                    this._objectsCountRemainingToPrepare--;
                }
            }

            T item;
            if (this._objects.TryTake(out item))
            {
                return Task.FromResult(item);
            }

            return this._objectGenerator();
        }

        public void PutObject(T item)
        {
            this.RequestedWildObjects--;
            // Returned items go back without a size check, so MaxSizeOfPool limits only what the
            // timer creates.
            this._objects.Add(item);
        }

        public void PreparePool(int numberOfFutureItems)
        {
            lock (this._lockObjectsToPrepare)
            {
                this._objectsCountRemainingToPrepare += numberOfFutureItems;
            }
        }

        #endregion

        #region Private Members
        private void CreatorTimerOnTick(object sender, EventArgs eventArgs)
        {
            var sw = new Stopwatch();
            sw.Start();
            // Each tick works for about 30 ms at most. Each creation also lowers the pending
            // demand, so PreparePool(200) on an empty pool with padding 50 stops at 100 elements,
            // the point where the count and the remaining demand meet.
            while (sw.ElapsedMilliseconds < 30 && this._objects.Count < this.MaxSizeOfPool && (this._objects.Count < this.PoolObjectPaddingCount || this._objects.Count < this._objectsCountRemainingToPrepare))
            {
                lock (this._lockObjectsToPrepare)
                {
                    if (this._objectsCountRemainingToPrepare > 0)
                    {
                        this._objectsCountRemainingToPrepare--;
                    }
                }

                var newObject = new T();
                this._objects.Add(newObject);
            }
        }

        private static async Task<T> CreateRenderableSeries()
        { 
            // The element is created on the application's UI dispatcher, whichever thread calls.
            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;
            // Without an Application the dispatcher is the caller's own, so this branch always
            // applies and the element is built inline.
            if (Thread.CurrentThread == dispatcher.Thread)
            {
                return new T();
            }

            var result = await dispatcher.InvokeAsync(() => new T());
            return result;
        }

        #endregion
    }
}
