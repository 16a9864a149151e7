/*
 * Runs the given action on each Dispose call. A null action is rejected at construction, and
 * disposing again runs the action again.
 */
using System;

namespace BrinoZo
{
    public class DelegateDisposable : IDisposable
    {
        private readonly Action _actionOnDispose;

        public DelegateDisposable(Action actionOnDispose)
        {
            if (actionOnDispose == null)
            {
                throw new ArgumentNullException("actionOnDispose");    
            }

            _actionOnDispose = actionOnDispose;
        }

        public void Dispose()
        {
            _actionOnDispose();
        }
    }
}
