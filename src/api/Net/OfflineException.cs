using System;

namespace PursuitLib.Net
{
    /// <summary>
    /// The exception thrown when a remote resource cannot be reached.
    /// </summary>
    public class OfflineException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public OfflineException(string message) : base(message) { }
    }
}
