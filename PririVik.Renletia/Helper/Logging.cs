/*
 * Provides one shared TraceSource and a disposable scope that brackets a unit of work with a fresh
 * correlation activity ID. Creating an ActivityScope saves the current CorrelationManager
 * ActivityId, switches to a new GUID and traces Start. Disposing it traces Stop and restores the
 * saved ID. Nested scopes must be disposed in reverse order of creation, because each one restores
 * only the ID it saw when it was created.
 */
using System.Diagnostics;

namespace PririVik.Renletia.Helper
{
    internal class Logging
    {
        internal static readonly TraceSource TheTraceSource = new TraceSource("PririVik.RENLETIA");


        public enum LogIDs
        {
            // Trace.CorrelationManager used:
            Activity_Start = 1011,
            Activity_Stop = 1012,
            Activity_TransferIn = 1021,
            Activity_TransferBack = 1022,
            LogicalOperation_Start = 1031,
            LogicalOperation_Stop = 1032,

            // Explicit Group-IDs:
            RenletiaBase = 10000,

            DataStorage = 20000,
            Transaction = 21000,

            Migration = 30000,
        };


        public class ActivityScope : System.IDisposable
        {
            /// <summary>
            /// Captured at construction; Guid.Empty means there was no enclosing activity, so
            /// neither transfer event is written.
            /// </summary>
            private readonly System.Guid _previousActivityId;

            public ActivityScope(string activityName)
            {
                _previousActivityId = Trace.CorrelationManager.ActivityId;

                var activityId = System.Guid.NewGuid();
                if (_previousActivityId != System.Guid.Empty)
                    TheTraceSource.TraceTransfer((int) LogIDs.Activity_TransferIn, "Transfer (in)", activityId);
                Trace.CorrelationManager.ActivityId = activityId;
                TheTraceSource.TraceEvent(TraceEventType.Start, (int) LogIDs.Activity_Start, activityName);
            }

            public void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Transfer back and Stop are both traced while this scope's ID is still current,
                // and the old ID is restored only afterwards, so both events belong to this
                // activity.
                if (disposing && _previousActivityId != System.Guid.Empty)
                    TheTraceSource.TraceTransfer((int) LogIDs.Activity_TransferBack, "Transfer (back)", _previousActivityId);

                if (disposing)
                    TheTraceSource.TraceEvent(TraceEventType.Stop, (int) LogIDs.Activity_Stop, "Stopping Activity");
                if (disposing)
                    Trace.CorrelationManager.ActivityId = _previousActivityId;
            }
        }

    }

}
