using System;
using System.Runtime.InteropServices;

namespace Soldemex.Legacy.NativeAccess
{
    /// <summary>
    /// Error reporting to native code, which cannot catch managed exceptions.
    /// </summary>
    public static class ERExt
    {
        /// <summary>
        /// Hands an error message to napaapi as UTF-8 bytes and their length.
        /// </summary>
        /// <param name="message">The message's UTF-8 bytes.</param>
        /// <param name="length">Their count.</param>
        [DllImport("napaapi", EntryPoint = "SetSoldemexErrorState")]
        extern static private void SetSoldemexErrorState(byte[] message, int length);

        /// <summary>
        /// Lets native code learn that its call failed, instead of letting the exception reach it.
        /// </summary>
        /// <param name="e">The exception that ended the call.</param>
        public static void SetSoldemexErrorState(Exception e)
        {
            // Only the message crosses; the exception's type, stack trace and inner exceptions are
            // lost.
            byte[] message = System.Text.Encoding.UTF8.GetBytes(e.Message);

            // The length counts bytes, not characters: "ü" gives 2.
            SetSoldemexErrorState(message, message.Length);
        }
    }
}
