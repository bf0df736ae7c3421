/*
 * TestFiles writes sources and stylesheets into one temporary directory. SaxonTransformerTests
 * drives each of SaxonTransformer's managed methods with them and compares the results with fixed
 * expected strings. Between them, the tests cover file and string sources, string, file and buffer
 * results, relative references, whitespace, parameters and failures. xUnit makes a new test class
 * instance for each test, so no transformer state carries over from one test to the next.
 */
using System;
using System.IO;
using Saxon.Api;
using Xunit;

namespace Soldemex.Xml.Tests
{
    /// <summary>
    /// Files that the tests transform. Compiled stylesheets are cached by file name and thread,
    /// so each test writes its stylesheet under a file name of its own.
    /// </summary>
    static class TestFiles
    {
        /// <summary>
        /// The ü is one character but two UTF-8 bytes, which the buffer-size test relies on.
        /// </summary>
        public const string Source = "<items><item>a</item><item>ü</item></items>";

        /// <summary>
        /// The tag parameter defaults to 'none', so a transform with no parameter set writes
        /// tag="none", and the tests build other expected results by replacing that text.
        /// </summary>
        public const string Stylesheet =
            "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
            "<xsl:param name='tag' select=\"'none'\"/>" +
            "<xsl:template match='/'><list tag='{$tag}'><xsl:for-each select='items/item'>" +
            "<entry><xsl:value-of select='.'/></entry></xsl:for-each></list></xsl:template>" +
            "</xsl:stylesheet>";

        /// <summary>
        /// String and buffer results carry no XML declaration and no indentation.
        /// </summary>
        public const string Expected = "<list tag=\"none\"><entry>a</entry><entry>ü</entry></list>";

        /// <summary>
        /// File results differ from the string form: a UTF-8 declaration, four-space indentation
        /// and "\n" line breaks.
        /// </summary>
        public const string ExpectedFile =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<list tag=\"none\">\n    <entry>a</entry>\n    <entry>ü</entry>\n</list>";

        /// <summary>
        /// Writes a file into the tests' own directory.
        /// </summary>
        /// <returns>The file's path.</returns>
        public static string Write(string fileName, string content)
        {
            string path = PathOf(fileName);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// The path a file of that name would have in the tests' own directory.
        /// </summary>
        public static string PathOf(string fileName)
        {
            return Path.Combine(g_directory, fileName);
        }

        /// <summary>
        /// The static initializer runs once per process, so all tests share a single new, uniquely
        /// named directory, and nothing here deletes it.
        /// </summary>
        private static readonly string g_directory = Directory.CreateTempSubdirectory("saxonutil-tests").FullName;
    }

    /// <summary>
    /// The jobs of SaxonTransformer's managed callers.
    /// </summary>
    public class SaxonTransformerTests
    {
        /// <summary>
        /// A new SaxonTransformer for each test, since xUnit constructs the class per test.
        /// </summary>
        private readonly SaxonTransformer _transformer = new SaxonTransformer();

        [Fact]
        public void TransformFileToFileWritesIndentedUtf8()
        {
            string destination = TestFiles.PathOf("fileToFile.out.xml");

            _transformer.TransformFileToFile(TestFiles.Write("fileToFile.xml", TestFiles.Source), TestFiles.Write("fileToFile.xsl", TestFiles.Stylesheet), destination);

            Assert.Equal(TestFiles.ExpectedFile, File.ReadAllText(destination, System.Text.Encoding.UTF8));
        }

        [Fact]
        public void TransformFileToStringReturnsResult()
        {
            string result = _transformer.TransformFileToString(TestFiles.Write("fileToString.xml", TestFiles.Source), TestFiles.Write("fileToString.xsl", TestFiles.Stylesheet));

            Assert.Equal(TestFiles.Expected, result);

            // A relative reference in the source resolves beside the source file.
            TestFiles.Write("referred.xml", TestFiles.Source);
            // document(ref/@href) loads the file named by the source's href attribute and copies
            // it out unchanged.
            string follow = TestFiles.Write("follow.xsl",
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:template match='/'><xsl:copy-of select='document(ref/@href)'/></xsl:template></xsl:stylesheet>");

            // The href in referring.xml is relative, so the result equals Source only if it
            // resolves against referring.xml's own directory, where referred.xml was written.
            Assert.Equal(TestFiles.Source, _transformer.TransformFileToString(TestFiles.Write("referring.xml", "<ref href='referred.xml'/>"), follow));
        }

        [Fact]
        public void TransformStringToStringKeepsSourceWhitespace()
        {
            // The newline and spaces between elements and the spaces around "a" must come back
            // unchanged from the copy-of, so whitespace-only text has to be kept when the source
            // is built.
            const string source = "<items>\n  <item> a </item>\n</items>";
            string identity = TestFiles.Write("stringToString.xsl",
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:template match='/'><xsl:copy-of select='*'/></xsl:template></xsl:stylesheet>");

            Assert.Equal(source, _transformer.TransformStringToString(source, identity));
        }

        [Fact]
        public void TransformStringToFileWritesResult()
        {
            string destination = TestFiles.PathOf("stringToFile.out.xml");

            _transformer.TransformStringToFile(TestFiles.Source, TestFiles.Write("stringToFile.xsl", TestFiles.Stylesheet), destination);

            Assert.Equal(TestFiles.ExpectedFile, File.ReadAllText(destination));
        }

        [Fact]
        public void SetParameterReachesNextTransform()
        {
            string stylesheet = TestFiles.Write("parameter.xsl", TestFiles.Stylesheet);

            // MakeValue keeps a string as it is, so tag becomes "set".
            _transformer.SetParameter("tag", XdmValue.MakeValue("set"));
            Assert.Equal(TestFiles.Expected.Replace("none", "set"), _transformer.TransformStringToString(TestFiles.Source, stylesheet));

            // The compiled transformer is cached: setting the parameter again replaces its value.
            _transformer.SetParameter("tag", XdmValue.MakeValue(2));
            // MakeValue turns the int 2 into the double 2.0, which the stylesheet writes out as
            // "2".
            Assert.Equal(TestFiles.Expected.Replace("none", "2"), _transformer.TransformStringToString(TestFiles.Source, stylesheet));

            // Parameters hold for the next transform only, on the cached transformer too.
            Assert.Equal(TestFiles.Expected, _transformer.TransformStringToString(TestFiles.Source, stylesheet));
        }

        [Fact]
        public void TransformFileToBufferGivesUtf8SizeAndGetBufferTheResult()
        {
            _transformer.TransformFileToBuffer(TestFiles.Write("buffer.xml", TestFiles.Source), TestFiles.Write("buffer.xsl", TestFiles.Stylesheet), out int size);
            _transformer.GetBuffer(out string buffer);

            Assert.Equal(TestFiles.Expected, buffer);
            // Expected has N characters, and ü adds one extra byte in UTF-8, so the size is N + 1.
            Assert.Equal(TestFiles.Expected.Length + 1, size); // ü takes two bytes
        }

        [Fact]
        public void MissingSourceAndBrokenStylesheetThrow()
        {
            string stylesheet = TestFiles.Write("missing.xsl", TestFiles.Stylesheet);
            string broken = TestFiles.Write("broken.xsl",
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:template match='/'><xsl:value-of select='$undeclared'/></xsl:template></xsl:stylesheet>");

            // A missing source must raise exactly FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => _transformer.TransformFileToString(TestFiles.PathOf("missing.xml"), stylesheet));
            // The stylesheet refers to an undeclared variable; any exception type is accepted,
            // since the test does not pin the stage that rejects it.
            Assert.ThrowsAny<Exception>(() => _transformer.TransformStringToString(TestFiles.Source, broken));
        }
    }
}
