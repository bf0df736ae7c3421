// Stand-in for Saxon-HE's .NET API (Saxon.Api): only the members that SaxonTransformer calls,
// handing the real work to .NET's own System.Xml.Xsl.XslCompiledTransform (XSLT 1.0).
using System;
using System.Xml;
using System.Xml.Xsl;

namespace Saxon.Api
{
    /// <summary>
    /// How a DocumentBuilder treats whitespace in the source.
    /// </summary>
    public enum WhitespacePolicy
    {
        /// <summary>Whitespace-only text is kept.</summary>
        PreserveAll
    }

    /// <summary>
    /// How a transformation treats a dynamic error.
    /// </summary>
    public enum RecoveryPolicy
    {
        /// <summary>An error is thrown to the caller.</summary>
        DoNotRecover
    }

    /// <summary>
    /// Factory for compilers and document builders.
    /// </summary>
    public class Processor
    {
        /// <summary>
        /// Creates a processor.
        /// </summary>
        /// <param name="licensedEdition">Whether a licensed edition is asked for; the HE edition has none.</param>
        public Processor(bool licensedEdition)
        {
        }

        /// <summary>
        /// Creates a compiler of stylesheets.
        /// </summary>
        public XsltCompiler NewXsltCompiler()
        {
            return new XsltCompiler();
        }

        /// <summary>
        /// Creates a builder of source documents.
        /// </summary>
        public DocumentBuilder NewDocumentBuilder()
        {
            return new DocumentBuilder();
        }
    }

    /// <summary>
    /// Compiles stylesheets.
    /// </summary>
    public class XsltCompiler
    {
        /// <summary>
        /// Compiles the stylesheet at a URI; xsl:include and xsl:import resolve beside it, and document() may be called.
        /// </summary>
        /// <param name="uri">The stylesheet's URI.</param>
        /// <returns>The compiled stylesheet.</returns>
        public XsltExecutable Compile(Uri uri)
        {
            // Only XSLT 1.0 compiles here, where Saxon-HE compiles XSLT 2.0 and 3.0 stylesheets
            // too.
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(uri.AbsoluteUri, new XsltSettings(true, false), new XmlUrlResolver());
            return new XsltExecutable(transform);
        }
    }

    /// <summary>
    /// A compiled stylesheet.
    /// </summary>
    public class XsltExecutable
    {
        internal XsltExecutable(XslCompiledTransform transform)
        {
            _transform = transform;
        }

        /// <summary>
        /// Creates a transformer that runs this stylesheet.
        /// </summary>
        public XsltTransformer Load()
        {
            return new XsltTransformer(_transform);
        }

        private readonly XslCompiledTransform _transform;
    }

    /// <summary>
    /// Runs a compiled stylesheet on a source node with its parameters.
    /// </summary>
    public class XsltTransformer
    {
        internal XsltTransformer(XslCompiledTransform transform)
        {
            _transform = transform;
        }

        /// <summary>
        /// The node the transformation starts from.
        /// </summary>
        public XdmNode InitialContextNode { get; set; }

        /// <summary>
        /// How a dynamic error is treated; XslCompiledTransform always throws it.
        /// </summary>
        public RecoveryPolicy RecoveryPolicy { get; set; }

        /// <summary>
        /// Sets a stylesheet parameter, replacing a value set before under that name, or clears it.
        /// </summary>
        /// <param name="name">The parameter's name.</param>
        /// <param name="value">Its value, or null to clear it.</param>
        public void SetParameter(QName name, XdmValue value)
        {
            _arguments.RemoveParam(name.Name.Name, name.Name.Namespace);
            if (value != null)
                _arguments.AddParam(name.Name.Name, name.Name.Namespace, value.Value);
        }

        /// <summary>
        /// Runs the transformation, writes the result to the destination and flushes it.
        /// document() reads the files it names.
        /// </summary>
        /// <param name="destination">Where the result goes.</param>
        public void Run(XmlDestination destination)
        {
            _transform.Transform(InitialContextNode.Navigator, _arguments, destination.Writer, new XmlUrlResolver());
            destination.Writer.Flush();
        }

        private readonly XslCompiledTransform _transform;
        private readonly XsltArgumentList _arguments = new XsltArgumentList();
    }

    /// <summary>
    /// Builds source documents.
    /// </summary>
    public class DocumentBuilder
    {
        /// <summary>
        /// How whitespace in the source is treated.
        /// </summary>
        public WhitespacePolicy WhitespacePolicy { get; set; }

        /// <summary>
        /// The base URI of the documents built: relative references in them resolve against it.
        /// </summary>
        public Uri BaseUri { get; set; }

        /// <summary>
        /// Reads the whole document from a reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The document node.</returns>
        public XdmNode Build(XmlReader reader)
        {
            BasedDocument document = new BasedDocument(BaseUri);
            document.PreserveWhitespace = WhitespacePolicy == WhitespacePolicy.PreserveAll;
            document.Load(reader);
            return new XdmNode(document.CreateNavigator());
        }

        /// <summary>
        /// A document whose nodes all have the builder's base URI.
        /// </summary>
        private class BasedDocument : XmlDocument
        {
            public BasedDocument(Uri baseUri)
            {
                _baseUri = baseUri == null ? string.Empty : baseUri.AbsoluteUri;
            }

            public override string BaseURI
            {
                get { return _baseUri; }
            }

            private readonly string _baseUri;
        }
    }
}
