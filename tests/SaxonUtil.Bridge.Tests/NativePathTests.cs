/*
 * Drives the transformer the way a native host does: Initialize() and a cleared error state before
 * each test, then BeginTransform, the hooks and EndTransform through napaapi, with only the error
 * state left to show a failure. One test checks the buffer and file results of a whole run and
 * that no message was left. The other test checks that a missing source leaves a message naming
 * that file.
 */
using System;
using System.IO;
using System.Text;
using Soldemex.Xml.Example;
using Xunit;

namespace Soldemex.Xml.Tests
{
    /// <summary>
    /// The native path, as the native host joins it: Initialize(), then each hook through napaapi's native calls.
    /// </summary>
    public class NativePathTests
    {
        public NativePathTests()
        {
            SaxonUtilSoldemexAssemblyInitializer.Initialize();
            // The error state lives in napaapi, not in this instance, so a message left by an
            // earlier failing test would break the empty-message check in
            // HooksTransformThroughNapaapi.
            Napaapi.ClearSoldemexErrorState();
        }

        [Fact]
        public void HooksTransformThroughNapaapi()
        {
            byte[] sourceXmlFile = Encoding.UTF8.GetBytes(TestFiles.Write("native.xml", TestFiles.Source));
            byte[] xsltFileName = Encoding.UTF8.GetBytes(TestFiles.Write("native.xsl", TestFiles.Stylesheet));
            string destination = TestFiles.PathOf("native.out.xml");
            byte[] destinationFile = Encoding.UTF8.GetBytes(destination);
            byte[] sourceXml = Encoding.UTF8.GetBytes(TestFiles.Source);

            IntPtr transformer = Napaapi.SaxonTransformer_BeginTransform();
            Napaapi.SaxonTransformer_TransformFileToBuffer(transformer, sourceXmlFile, sourceXmlFile.Length, xsltFileName, xsltFileName.Length, out int size);
            // The buffer is sized from the byte count that TransformFileToBuffer reported;
            // GetBuffer then reports how many bytes it filled.
            byte[] buffer = new byte[size];
            Napaapi.SaxonTransformer_GetBuffer(transformer, buffer, size, out int length);
            Napaapi.SaxonTransformer_TransformStringToFile(transformer, sourceXml, sourceXml.Length, xsltFileName, xsltFileName.Length, destinationFile, destinationFile.Length);
            Napaapi.SaxonTransformer_EndTransform(transformer);

            Assert.Equal(TestFiles.Expected, Encoding.UTF8.GetString(buffer, 0, length));
            // Equal counts show that the reported size is the exact UTF-8 length, with no spare or
            // missing bytes.
            Assert.Equal(size, length);
            Assert.Equal(TestFiles.ExpectedFile, File.ReadAllText(destination));
            Assert.Equal("", Napaapi.GetSoldemexErrorState());
        }

        [Fact]
        public void FailedHookLeavesErrorInNapaapi()
        {
            byte[] sourceXmlFile = Encoding.UTF8.GetBytes(TestFiles.PathOf("nativeMissing.xml"));
            byte[] xsltFileName = Encoding.UTF8.GetBytes(TestFiles.Write("nativeMissing.xsl", TestFiles.Stylesheet));

            IntPtr transformer = Napaapi.SaxonTransformer_BeginTransform();
            Napaapi.SaxonTransformer_TransformFileToBuffer(transformer, sourceXmlFile, sourceXmlFile.Length, xsltFileName, xsltFileName.Length, out int size);
            // EndTransform still runs after the failed hook, and the assertion shows the message
            // outlives it.
            Napaapi.SaxonTransformer_EndTransform(transformer);

            Assert.Contains("nativeMissing.xml", Napaapi.GetSoldemexErrorState());
        }
    }
}
