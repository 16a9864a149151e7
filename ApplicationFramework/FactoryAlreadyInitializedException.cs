/*
 * Exception type with the four usual constructors, including the protected serialization one, each
 * passing its arguments straight to Exception; it adds no members.
 */
using System;
using System.Runtime.Serialization;

namespace ApplicationFramework
{
    public class FactoryAlreadyInitializedException : Exception
    {
        public FactoryAlreadyInitializedException() { }
        public FactoryAlreadyInitializedException(string message) : base(message) { }
        public FactoryAlreadyInitializedException(string message, Exception innerException) : base(message, innerException) { }
        protected FactoryAlreadyInitializedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
