using System;

namespace PursuitLib.Extensions
{
    /// <summary>
    /// Provides extension methods for types.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Gets the version of the assembly that holds a type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The version of the type's assembly.</returns>
        public static Version GetVersion(this Type type)
        {
            // This is the assembly's version, not the type's own, so every type in one assembly
            // gives the same value.
            return type.Assembly.GetName().Version;
        }
    }
}
