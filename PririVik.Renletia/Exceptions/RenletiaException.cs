/*
 * Base exception for the framework. Only the constructor that takes an inner exception flushes the
 * shared trace source, which writes out pending log entries as the exception is built.
 */
using PririVik.Renletia.Helper;
using System;

namespace PririVik.Renletia.Exceptions
{
    /// <summary>
    /// General RENLETIA-framework-related exceptions.
    /// </summary>
    public class RenletiaException : Exception
    {
        public RenletiaException() : base() { }
        public RenletiaException(string errorMessage) : base(errorMessage) { }
        public RenletiaException(string errorMessage, Exception innerEx)
            : base(errorMessage, innerEx)
        {
            Logging.TheTraceSource.Flush();
        }
    }
    

}
