/*
 * Thrown in DEBUG builds by AsyncFinishable's finalizer when an instance is collected without
 * FinishAsync having run. It offers the standard message, inner-exception and serialization
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace BrinoZo
{
    public class ObjectNotFinishedException : Exception
    {
        public ObjectNotFinishedException()
        { }

        public ObjectNotFinishedException(string message)
            : base(message)
        { }

        public ObjectNotFinishedException(string message, Exception innerException)
            : base(message, innerException)
        { }

        protected ObjectNotFinishedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
