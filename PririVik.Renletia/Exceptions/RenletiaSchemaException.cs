using PririVik.Renletia.Helper;
using System;

namespace PririVik.Renletia.Exceptions
{
   
    /// <summary>
    /// Indicates incompatibilies between mapped RENLETIA-classes and their SQL-table's column structure.
    /// </summary>
    public class RenletiaSchemaException : RenletiaException
    {
        public RenletiaSchemaException() : base() { }
        public RenletiaSchemaException(string errorMessage) : base(errorMessage) { }
        /// <summary>
        /// The flush here repeats the one already done in the RenletiaException constructor.
        /// </summary>
        public RenletiaSchemaException(string errorMessage, Exception innerEx)
            : base(errorMessage, innerEx)
        {
            Logging.TheTraceSource.Flush();
        }
    }
}
