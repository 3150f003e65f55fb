using System;

namespace PursuitLib
{
    /// <summary>
    /// Writes the messages of the library.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Writes a warning to the standard error.
        /// </summary>
        /// <param name="message">The warning.</param>
        public static void Warn(string message)
        {
            // Writes the text unchanged to standard error, with no prefix or level.
            Console.Error.WriteLine(message);
        }
    }
}
