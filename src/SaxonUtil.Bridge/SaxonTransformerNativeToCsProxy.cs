using System;
using System.Linq;
using System.Runtime.InteropServices;
using Soldemex.Legacy.NativeAccess;

namespace Soldemex.Xml
{
    /// <summary>
    /// Lets native code call SaxonTransformer through raw pointers and UTF-8 byte strings. Each
    /// proxy catches every exception and reports it through ERExt, so no exception crosses into
    /// native frames.
    /// </summary>
    static class SaxonTransformerNativeToCsProxy
    {

        /// <summary>
        /// Used to let native code know where hooks are.
        /// This function's export reference is known at build time using the generated header.
        /// </summary>
        /// <param name="d"></param>
        [DllImport("napaapi", EntryPoint = "RegisterSaxonTransformer_BeginTransform")]
        extern static private void RegisterSaxonTransformer_BeginTransform(BeginTransformProxyDelegate d);

        /// <summary>
        /// Used to let native code know where hooks are.
        /// This function's export reference is known at build time using the generated header.
        /// </summary>
        /// <param name="d"></param>
        [DllImport("napaapi", EntryPoint = "RegisterSaxonTransformer_EndTransform")]
        extern static private void RegisterSaxonTransformer_EndTransform(EndTransformProxyDelegate d);

        /// <summary>
        /// Used to let native code know where hooks are.
        /// This function's export reference is known at build time using the generated header.
        /// </summary>
        /// <param name="d"></param>
        [DllImport("napaapi", EntryPoint = "RegisterSaxonTransformer_TransformFileToBuffer")]
        extern static private void RegisterSaxonTransformer_TransformFileToBuffer(TransformFileToBufferProxyDelegate d);

        /// <summary>
        /// Used to let native code know where hooks are.
        /// This function's export reference is known at build time using the generated header.
        /// </summary>
        /// <param name="d"></param>
        [DllImport("napaapi", EntryPoint = "RegisterSaxonTransformer_GetBuffer")]
        extern static private void RegisterSaxonTransformer_GetBuffer(GetBufferProxyDelegate d);

        /// <summary>
        /// Used to let native code know where hooks are.
        /// This function's export reference is known at build time using the generated header.
        /// </summary>
        /// <param name="d"></param>
        [DllImport("napaapi", EntryPoint = "RegisterSaxonTransformer_TransformStringToFile")]
        extern static private void RegisterSaxonTransformer_TransformStringToFile(TransformStringToFileProxyDelegate d);

        /// <summary>
        /// Allow native code to reach the CS exposed methods, so call this one before getting into native code
        /// from CS.
        /// </summary>
        static internal void RegisterDelegatesToEnableCSCallsFromNativeCode()
        {
            // This must run before native code calls any hook. The native side stores raw function
            // pointers to these delegates, and the static fields keep them alive for the life of
            // the process.
            RegisterSaxonTransformer_BeginTransform(g_ReferenceToBeginTransformProxyDelegateToKeepItFromBeingGarbageCollected);
            RegisterSaxonTransformer_EndTransform(g_ReferenceToEndTransformProxyDelegateToKeepItFromBeingGarbageCollected);
            RegisterSaxonTransformer_TransformFileToBuffer(g_ReferenceToTransformFileToBufferProxyDelegateToKeepItFromBeingGarbageCollected);
            RegisterSaxonTransformer_GetBuffer(g_ReferenceToGetBufferProxyDelegateToKeepItFromBeingGarbageCollected);
            RegisterSaxonTransformer_TransformStringToFile(g_ReferenceToTransformStringToFileProxyDelegateToKeepItFromBeingGarbageCollected);
        }

        /// <summary>
        /// Proxies allows calling the original static method with a different signature.
        /// For example - native side cannot call a method, thus signatures are such that contain only either primitives, enums, pointer to non-managed objects or structs (passed by value) that contain such fields only. 
        /// </summary>
        unsafe static internal void* BeginTransformProxy()
        {
            void* transformerHandle_proxy; 

            IntPtr transformerHandle;

            try
            {
                transformerHandle = SaxonTransformer.BeginTransform();

                transformerHandle_proxy = transformerHandle.ToPointer();
            }
            catch (Exception e)
            {
                // On failure, native code receives a null handle and must check for it before any
                // further call.
                ERExt.SetSoldemexErrorState(e);

                transformerHandle_proxy = (void*)IntPtr.Zero;
            }

            return transformerHandle_proxy;
        }

        /// <summary>
        /// Proxies allows calling the original static method with a different signature.
        /// For example - native side cannot call a method, thus signatures are such that contain only either primitives, enums, pointer to non-managed objects or structs (passed by value) that contain such fields only. 
        /// </summary>
        unsafe static internal void EndTransformProxy(void* transformerHandle_proxy)
        {
            IntPtr transformerHandle = new IntPtr(transformerHandle_proxy);

            try
            {
                // Errors raised while freeing the handle are reported through ERExt instead of
                // propagating to native code.
                SaxonTransformer.EndTransform(transformerHandle);
            }
            catch (Exception e)
            {
                ERExt.SetSoldemexErrorState(e);
            }
        }

        /// <summary>
        /// Proxies allows calling the original instance method with a different signature.
        /// For example - native side cannot call a method, thus signatures are such that contain only either primitives, enums, pointer to non-managed objects or structs (passed by value) that contain such fields only.
        /// </summary>
        unsafe static internal void TransformFileToBufferProxy(void* __selfHandle_proxy, byte* sourceXmlFile_proxy, int sourceXmlFile_length_proxy, byte* xsltFileName_proxy, int xsltFileName_length_proxy, int* size_proxy)
        {
            // The lengths are byte counts, so the strings need not be zero-terminated. Bytes are
            // decoded as UTF-8.
            string sourceXmlFile = new string((sbyte*)sourceXmlFile_proxy, 0, sourceXmlFile_length_proxy, UTF8);

            string xsltFileName = new string((sbyte*)xsltFileName_proxy, 0, xsltFileName_length_proxy, UTF8);

            int size;

            // The handle must come from BeginTransformProxy and must not yet have been passed to
            // EndTransformProxy.
            GCHandle handle = (GCHandle)(IntPtr)__selfHandle_proxy;
            SaxonTransformer __this = (SaxonTransformer)handle.Target;


            try
            {
                // If this call throws, size_proxy is left unwritten, so native code must check the
                // error state instead of reading it.
                __this.TransformFileToBuffer(sourceXmlFile, xsltFileName, out size);

                *(size_proxy) = size;

            }
            catch (Exception e)
            {
                ERExt.SetSoldemexErrorState(e);
            }
        }

        /// <summary>
        /// Proxies allows calling the original instance method with a different signature.
        /// For example - native side cannot call a method, thus signatures are such that contain only either primitives, enums, pointer to non-managed objects or structs (passed by value) that contain such fields only.
        /// </summary>
        unsafe static internal void GetBufferProxy(void* __selfHandle_proxy, byte* buffer_proxy, int buffer_buffer_size_proxy, int* buffer_length_proxy)
        {
            string buffer;

            GCHandle handle = (GCHandle)(IntPtr)__selfHandle_proxy;
            SaxonTransformer __this = (SaxonTransformer)handle.Target;

            byte[] buffer_proxy_bytes;

            try
            {
                __this.GetBuffer(out buffer);

                // Native code is expected to pass a buffer at least as large as the size returned
                // by TransformFileToBufferProxy.
                buffer_proxy_bytes = UTF8.GetBytes(buffer);

                // When the buffer is too small, the failure goes to the trace listeners, and the
                // copy below truncates.
                System.Diagnostics.Trace.Assert(
                    buffer_proxy_bytes.Length <= buffer_buffer_size_proxy,
                    "BUG: native string buffer too small to hold the output",
                    "Please report this bug to Soldemex support.");

                // The whole native buffer is zeroed first, so any bytes past the output are 0. For
                // example, a 16-byte buffer with 12 bytes of output leaves bytes 12 to 15 as zero,
                // which terminates the string.
                System.Runtime.InteropServices.Marshal.Copy(new byte[buffer_buffer_size_proxy], 0, (IntPtr)buffer_proxy, buffer_buffer_size_proxy);

                // The copy is capped at the buffer size, but the reported length is always the
                // full byte count. For example, a 10-byte buffer with 12 bytes of output copies 10
                // bytes and reports 12, so a length above the buffer size means the output was
                // truncated.
                System.Runtime.InteropServices.Marshal.Copy(buffer_proxy_bytes, 0, (IntPtr)buffer_proxy, Math.Min(buffer_proxy_bytes.Length, buffer_buffer_size_proxy));

                *(buffer_length_proxy) = buffer_proxy_bytes.Length;
            }
            catch (Exception e)
            {
                ERExt.SetSoldemexErrorState(e);
            }
        }

               /// <summary>
        /// Proxies allows calling the original instance method with a different signature.
        /// For example - native side cannot call a method, thus signatures are such that contain only either primitives, enums, pointer to non-managed objects or structs (passed by value) that contain such fields only.
        /// </summary>
        unsafe static internal void TransformStringToFileProxy(void* __selfHandle_proxy, byte* sourceXml_proxy, int sourceXml_length_proxy, byte* xsltFileName_proxy, int xsltFileName_length_proxy, byte* destinationFile_proxy, int destinationFile_length_proxy)
        {
            // All three arguments are decoded from UTF-8 using the byte lengths given.
            string sourceXml = new string((sbyte*)sourceXml_proxy, 0, sourceXml_length_proxy, UTF8);

            string xsltFileName = new string((sbyte*)xsltFileName_proxy, 0, xsltFileName_length_proxy, UTF8);

            string destinationFile = new string((sbyte*)destinationFile_proxy, 0, destinationFile_length_proxy, UTF8);

            GCHandle handle = (GCHandle)(IntPtr)__selfHandle_proxy;
            SaxonTransformer __this = (SaxonTransformer)handle.Target;

            try
            {
                __this.TransformStringToFile(sourceXml, xsltFileName, destinationFile);

            }
            catch (Exception e)
            {
                ERExt.SetSoldemexErrorState(e);
            }
        }

        #region Static and runtime persistent properties to make it all work. Characteristic of proxies.

        /// <summary>
        /// With default settings, GetBytes emits no BOM, and invalid input bytes decode to U+FFFD
        /// instead of throwing.
        /// </summary>
        private static readonly System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();
        #endregion

        // Delegate signatures must match exactly.
        unsafe private delegate void* BeginTransformProxyDelegate();
        unsafe private delegate void EndTransformProxyDelegate(void* transformerHandle_proxy);
        unsafe private delegate void TransformFileToBufferProxyDelegate(void* __selfHandle_proxy, byte* sourceXmlFile_proxy, int sourceXmlFile_length_proxy, byte* xsltFileName_proxy, int xsltFileName_length_proxy, int* size_proxy);
        unsafe private delegate void GetBufferProxyDelegate(void* __selfHandle_proxy, byte* buffer_proxy, int buffer_buffer_size_proxy, int* buffer_length_proxy);
        unsafe private delegate void TransformStringToFileProxyDelegate(void* __selfHandle_proxy, byte* sourceXml_proxy, int sourceXml_length_proxy, byte* xsltFileName_proxy, int xsltFileName_length_proxy, byte* destinationFile_proxy, int destinationFile_length_proxy);

        // static delegates to keep them from being GC'ed.
        unsafe static private readonly BeginTransformProxyDelegate g_ReferenceToBeginTransformProxyDelegateToKeepItFromBeingGarbageCollected = new BeginTransformProxyDelegate(BeginTransformProxy);
        /// <summary>
        /// Each static readonly field keeps its delegate reachable. If a delegate were collected,
        /// native code would be left calling a dangling function pointer.
        /// </summary>
        unsafe static private readonly EndTransformProxyDelegate g_ReferenceToEndTransformProxyDelegateToKeepItFromBeingGarbageCollected = new EndTransformProxyDelegate(EndTransformProxy);
        unsafe static private readonly TransformFileToBufferProxyDelegate g_ReferenceToTransformFileToBufferProxyDelegateToKeepItFromBeingGarbageCollected = new TransformFileToBufferProxyDelegate(TransformFileToBufferProxy);
        unsafe static private readonly GetBufferProxyDelegate g_ReferenceToGetBufferProxyDelegateToKeepItFromBeingGarbageCollected  = new GetBufferProxyDelegate(GetBufferProxy);

        unsafe static private readonly TransformStringToFileProxyDelegate g_ReferenceToTransformStringToFileProxyDelegateToKeepItFromBeingGarbageCollected = new TransformStringToFileProxyDelegate(TransformStringToFileProxy);
    }
}
