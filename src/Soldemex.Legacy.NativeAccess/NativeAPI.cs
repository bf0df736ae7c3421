using System;

namespace Soldemex.Legacy.NativeAccess
{
    /// <summary>
    /// Declarations shared by managed code that native Soldemex code reaches.
    /// </summary>
    public static class NativeAPI
    {
        /// <summary>
        /// Marks a method that native code reaches through a proxy.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        public sealed class NativeAccessibleAttribute : Attribute
        {
        }
    }
}
