/*
 * Satisfies IDisposable with a Dispose that does nothing, however many times it is called.
 */
using System;

namespace BrinoZo
{
    public class NoOpDisposable : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
