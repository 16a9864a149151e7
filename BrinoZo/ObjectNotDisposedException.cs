/*
 * An exception with the four standard constructors: none, message, message plus inner exception,
 * and the protected serialization constructor that rebuilds an instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace BrinoZo
{
    public class ObjectNotDisposedException : Exception
    {
        public ObjectNotDisposedException()
        { }

        public ObjectNotDisposedException(string message): base(message)
        { }

        public ObjectNotDisposedException(string message, Exception innerException): base(message, innerException)
        { }
        
        protected ObjectNotDisposedException(SerializationInfo info, StreamingContext context): base(info, context)
        { }
    }
}
