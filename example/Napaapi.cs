using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Soldemex.Xml.Example
{
    /// <summary>
    /// napaapi's native calls, as the native Soldemex host makes them: strings go as UTF-8 bytes and their length.
    /// </summary>
    public static class Napaapi
    {
        #region Native calls, each through the hook that SaxonUtilSoldemexAssemblyInitializer.Initialize() registered

        [DllImport("napaapi")]
        public extern static IntPtr SaxonTransformer_BeginTransform();

        [DllImport("napaapi")]
        public extern static void SaxonTransformer_EndTransform(IntPtr transformerHandle);

        /// <summary>
        /// size comes back as the result's length in UTF-8 bytes, not characters; the caller sizes
        /// the array for SaxonTransformer_GetBuffer by it.
        /// </summary>
        [DllImport("napaapi")]
        public extern static void SaxonTransformer_TransformFileToBuffer(IntPtr self, byte[] sourceXmlFile, int sourceXmlFileLength, byte[] xsltFileName, int xsltFileNameLength, out int size);

        [DllImport("napaapi")]
        public extern static void SaxonTransformer_GetBuffer(IntPtr self, [Out] byte[] buffer, int bufferSize, out int bufferLength);

        [DllImport("napaapi")]
        public extern static void SaxonTransformer_TransformStringToFile(IntPtr self, byte[] sourceXml, int sourceXmlLength, byte[] xsltFileName, int xsltFileNameLength, byte[] destinationFile, int destinationFileLength);
        #endregion

        #region Error state, left by a hook that failed

        [DllImport("napaapi")]
        extern static private int GetSoldemexErrorState([Out] byte[] buffer, int bufferSize);

        [DllImport("napaapi")]
        public extern static void ClearSoldemexErrorState();

        /// <summary>
        /// Reads the message that a failed hook left in napaapi.
        /// </summary>
        /// <returns>The message, or an empty string when no call failed.</returns>
        public static string GetSoldemexErrorState()
        {
            // A call with no buffer and size 0 returns the message's byte count, so when no call
            // failed the array is empty and so is the string.
            byte[] message = new byte[GetSoldemexErrorState(null, 0)];
            GetSoldemexErrorState(message, message.Length);
            return Encoding.UTF8.GetString(message);
        }
        #endregion
    }
}
