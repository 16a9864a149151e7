/*
 * Wraps a block of work in a trace correlation activity. Creating an ActivityScope saves the
 * thread's current ActivityId, installs a new Guid, and logs transfer and start events through the
 * shared TraceSource. Disposing it logs the transfer back and the stop, then restores the saved
 * id. Nested scopes must be disposed in reverse order so each one restores its parent's id.
 */
using System;
using System.Diagnostics;

namespace Ntp2Renletia
{
    public class Logging
    {
        public enum LogIDs
        {
            None = 0,

            /// <summary>
            /// Each id is 1000 plus a two-digit code, so Activity_Start is 1011.
            /// </summary>
            Activity_Start = 1000 + 11,
            Activity_Stop = 1000 + 12,
            Activity_TransferIn = 1000 + 21,
            Activity_TransferBack = 1000 + 22,

            LogicalOperation_Start = 1000 + 31,
            LogicalOperation_Stop = 1000 + 32
        }

        public static readonly TraceSource TheTraceSource = new TraceSource("PririVik.Ntp2Renletia");

        public class ActivityScope : IDisposable
        {
            private readonly Guid _previousActivityId;

            public ActivityScope(string activityName)
            {
                _previousActivityId = Trace.CorrelationManager.ActivityId;

                var newId = Guid.NewGuid();

                if (_previousActivityId != Guid.Empty)
                {
                    // This is logged before the id swap, so it is recorded under the outer
                    // activity. A top-level scope has no outer activity and skips it.
                    TheTraceSource.TraceTransfer((int)LogIDs.Activity_TransferIn, "Transfer (in)", newId);
                }

                // Attach new (current) activity
                Trace.CorrelationManager.ActivityId = newId;

                // This is logged after the swap, so the Start event carries the new id.
                TheTraceSource.TraceEvent(TraceEventType.Start, (int)LogIDs.Activity_Start, activityName);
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
                    // That activity is current until the transfer back is logged. Consequently, it marks the end of the activity.
                    if (_previousActivityId != Guid.Empty)
                    {
                        TheTraceSource.TraceTransfer((int)LogIDs.Activity_TransferBack, "Transfer (back)", _previousActivityId);
                    }

                    // The id is restored only after this, so Stop is still tagged with this
                    // scope's id.
                    TheTraceSource.TraceEvent(TraceEventType.Stop, (int)LogIDs.Activity_Stop, "Stopping Activity");

                    // Detach current activity
                    Trace.CorrelationManager.ActivityId = _previousActivityId;
                }
            }
        }
    }
}
