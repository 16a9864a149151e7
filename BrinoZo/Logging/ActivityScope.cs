/*
 * Gives the code inside a using block its own correlation activity id. The constructor saves
 * Trace.CorrelationManager.ActivityId, switches to a new Guid and traces a Start event. Dispose
 * traces a Stop event and puts the saved id back, so scopes must be disposed in reverse order of
 * creation.
 */
using System;
using System.Diagnostics;

namespace BrinoZo.Logging
{
    public class ActivityScope : IDisposable
    {
        private readonly TraceSource _traceSource;
        private readonly Guid _previousActivityId;

        public ActivityScope(TraceSource traceSource, string activityName)
        {
            _traceSource = traceSource;
            _previousActivityId = Trace.CorrelationManager.ActivityId;

            var newActivityId = Guid.NewGuid();
            if (_previousActivityId != Guid.Empty)
            {
                // This runs before the id is switched, so the transfer is logged under the outer
                // activity and points to the new one. With no outer activity (Guid.Empty) it is
                // skipped.
                _traceSource.TraceTransfer(1021, "Transfer (in)", newActivityId);
            }
            Trace.CorrelationManager.ActivityId = newActivityId;

            _traceSource.TraceEvent(TraceEventType.Start, 1011, activityName);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_previousActivityId != Guid.Empty)
                {
                    // This is logged while the inner id is still current, before the restore
                    // below.
                    _traceSource.TraceTransfer(1022, "Transfer (back)", _previousActivityId);
                }

                _traceSource.TraceEvent(TraceEventType.Stop, 1012, "Stopping Activity");

                Trace.CorrelationManager.ActivityId = _previousActivityId;
            }
        }
    }
}
