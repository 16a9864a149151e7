/*
 * A base for disposable types. Dispose suppresses finalization, throws ObjectDisposedException if
 * already disposed, and then calls Dispose(true); the finalizer calls Dispose(false) instead.
 */
using System;

namespace BrinoZo
{
    public abstract class Disposable : IDisposable
    {
        protected abstract void Dispose(Boolean disposing);

        protected Disposable()
        {
        }

        protected Boolean Disposed { get; private set; }

        ~Disposable()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            ThrowIfDisposed();
            Dispose(true);
            // Set only after Dispose(true) returns, so if that call throws, a later Dispose can
            // run again.
            Disposed = true;
        }

        protected void ThrowIfDisposed()
        {
            if (Disposed)
            {
                const String errorMsg = null;
                throw new ObjectDisposedException(GetType().Name, errorMsg);
            }
        }
    }
}
