/*
 * Pairs an object with a separate disposable. The object is exposed through ChildObject, while
 * Dispose disposes only the paired disposable, not the child. Both arguments must be non-null.
 */
using System;

namespace BrinoZo
{
    public class DisposableProxy<T> : IDisposable
    {
        private readonly IDisposable _frozenDisposable;

        public DisposableProxy(T childObject, IDisposable frozenDisposable)
        {
            if (childObject == null)
            {
                throw new ArgumentNullException("childObject");
            }
            if (frozenDisposable == null)
            {
                throw new ArgumentNullException("frozenDisposable");
            }

            _frozenDisposable = frozenDisposable;

            ChildObject = childObject;
        }

        public T ChildObject { get; private set; }

        public void Dispose()
        {
            _frozenDisposable.Dispose();
        }
    }
}
