using System;

namespace PursuitLib.IO.RDS
{
    /// <summary>
    /// The exception thrown when a remote data store fails.
    /// </summary>
    public class RDSException : Exception
    {
        /// <summary>
        /// Keeps the underlying failure as InnerException for callers to inspect.
        /// </summary>
        public RDSException(string message, Exception innerException) : base(message, innerException) { }
    }
}
