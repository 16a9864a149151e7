/*
 * Tracks nested loading operations with a counter. Each StartLoading call increments it and
 * returns a disposable whose Dispose decrements it. IsLoadingChanged fires only when the count
 * moves from 0 to 1 or back to 0, so overlapping loads produce one pair of notifications.
 */
using System;
using System.Threading;


namespace BrinoZo
{
    public class LoadingFlagCounter
    {
        #region Loading finished disposable

        private class LoadingFinishedDisposable : IDisposable
        {
            private readonly LoadingFlagCounter _loadingFlag;

            public LoadingFinishedDisposable(LoadingFlagCounter loadingFlag)
            {
                _loadingFlag = loadingFlag;
            }

            public void Dispose()
            {
                _loadingFlag.LoadingFinished();
            }
        }

        #endregion

        private int _counter = 0;

        #region Events

        public event EventHandler IsLoadingChanged;

        #endregion

        #region Properties

        public bool IsLoading
        {
            get { return _counter > 0; }
        }

        #endregion

        public IDisposable StartLoading()
        {
            // Interlocked makes the increment and the check of its result atomic, so only one of
            // several concurrent callers sees 1 and raises the event.
            if (Interlocked.Increment(ref _counter) == 1)
                OnIsLoadingChanged();

            return new LoadingFinishedDisposable(this);
        }

        private void LoadingFinished()
        {
            // Only the call that brings the count to zero raises the event.
            if (Interlocked.Decrement(ref _counter) == 0)
                OnIsLoadingChanged();
        }

        private void OnIsLoadingChanged()
        {
            // Copying the delegate first means a handler removed on another thread after the null
            // check cannot leave a null to invoke.
            var handler = IsLoadingChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
