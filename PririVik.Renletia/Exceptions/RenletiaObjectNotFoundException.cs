/*
 * Adds no data or behaviour to RenletiaException, so callers can catch it separately; its
 * inner-exception constructor flushes the trace source again after the base constructor has
 * already done so.
 */
using PririVik.Renletia.Helper;
using System;

namespace PririVik.Renletia.Exceptions
{
    public class RenletiaObjectNotFoundException : RenletiaException
    {
        public RenletiaObjectNotFoundException() : base() { }
        public RenletiaObjectNotFoundException(string errorMessage) : base(errorMessage) { }
        public RenletiaObjectNotFoundException(string errorMessage, Exception innerEx)
            : base(errorMessage, innerEx)
        {
            Logging.TheTraceSource.Flush();
        }
    }
}
