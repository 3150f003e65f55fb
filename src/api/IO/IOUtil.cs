using System.IO;

namespace PursuitLib.IO
{
    /// <summary>
    /// Provides utilities for streams.
    /// </summary>
    public static class IOUtil
    {
        /// <summary>
        /// Copies all of a stream into another.
        /// </summary>
        /// <param name="input">The stream to read.</param>
        /// <param name="output">The stream to write to.</param>
        public static void CopyStream(Stream input, Stream output)
        {
            // Copies from the input's current position to its end. Neither stream is rewound or
            // closed.
            input.CopyTo(output);
        }
    }
}
