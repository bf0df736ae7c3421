/*
 * Registers the transformer's proxy delegates with native code, so Initialize must run before
 * native code calls them.
 */
namespace Soldemex.Xml
{
    public static class SaxonUtilSoldemexAssemblyInitializer
    {
        public static void Initialize()
        {
            SaxonTransformerNativeToCsProxy.RegisterDelegatesToEnableCSCallsFromNativeCode();
        }
    }
}
