/*
 * An exception type whose wrapping constructor flushes Logging.TheTraceSource when it is created.
 */
using System;

namespace Ntp2Renletia {
    public class Ntp2RenletiaException : Exception {
        public Ntp2RenletiaException() { }

        public Ntp2RenletiaException(string errorMessage) : base(errorMessage) { }
        
        public Ntp2RenletiaException(string errorMessage, Exception innerEx) : base(errorMessage, innerEx) {
            // Only this constructor flushes; the other two do not.
            Logging.TheTraceSource.Flush();
        }
    }
}
