using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Saxon.Api;
using System.Xml;
using System.IO;
using Soldemex.Legacy.NativeAccess;

namespace Soldemex.Xml
{
    /// <summary>
    /// Provides methods for loading xml files and transforming them to any output form
    /// </summary>
    public class SaxonTransformer
    {
        /// <summary>
        /// Defaults to a new GUID string when the parameterless constructor is used.
        /// </summary>
        public string ID { get; set; }

        #region Static assets
        /// <summary>
        /// All XSLT objects that are used by each instance of SaxonTransformer.
        /// Multiple objects do so simultaneously (multiple workers).
        /// They are indexed by XSLT file name (not by path) and by thread.
        /// </summary>
        static private Dictionary<KeyValuePair<string, Thread>, XsltTransformer> Transformers {
            // The key pairs the stylesheet file name with the thread, so each thread compiles and
            // reuses its own transformer. All access in this class goes through a lock on this
            // dictionary.
            get { return g_transformers; }   
        }

        /// <summary>
        /// References Saxon processor (common factory object).
        /// </summary>
        static private Processor Processor {
            // One processor is shared by every instance. Each constructor creates its own compiler
            // and document builder from it.
            get { return g_processor; }
        }
        #endregion

        #region Object creation and initialization

        /// <summary>
        /// Default initializations. 
        /// Constructs an object that can compile stylesheets and then create Saxon transformer instances.
        /// </summary>
        public SaxonTransformer() : this(Guid.NewGuid().ToString())
        {
        }


        /// <summary>
        /// Default initializations. 
        /// Constructs an object that can compile stylesheets and then create Saxon transformer instances.
        /// </summary>
        public SaxonTransformer(string id)
        {
            ID = id;
            // The compiler and builder belong to this instance, so settings such as the base URI
            // do not leak between instances.
            _xsltCompiler = Processor.NewXsltCompiler();
            _documentBuilder = Processor.NewDocumentBuilder();
            _documentBuilder.WhitespacePolicy = WhitespacePolicy.PreserveAll; //Otherwise strips whitespaces between elements and inside elements (CDATA)
            // This base URI is only a starting value. LoadXdm replaces it with the source file's
            // URI, and TextToXdm builds with whichever base URI was set last.
            _documentBuilder.BaseUri = new Uri("file://c:/");
            _transformParameters = new Dictionary<string, XdmValue>();
            utf8 = new UTF8Encoding();
        }
        #endregion

        /// <summary>
        /// Native code invokes this as part of proxing the actual CS invocation because it cannot handle CS types.
        /// </summary>
        [NativeAPI.NativeAccessibleAttribute] 
        unsafe static public IntPtr BeginTransform()
        {
            // Native code receives only a GCHandle cast to IntPtr. The handle keeps this object
            // alive until EndTransform frees it, so every BeginTransform needs exactly one
            // EndTransform.
            SaxonTransformer transformer = new SaxonTransformer();

            GCHandle handle = GCHandle.Alloc(transformer);

            return (IntPtr) handle;
        }

        /// <summary>
        /// Native code invokes this as part of proxing the actual CS invocation because it cannot handle CS types.
        /// </summary>
        [NativeAPI.NativeAccessibleAttribute] 
        unsafe static public void EndTransform(IntPtr transformerHandle)
        {
            GCHandle handle = (GCHandle)transformerHandle;

            // After Free, native code must not pass this IntPtr to any other call.
            handle.Free();
        }


        /// <summary>
        /// Reads a source XML file, runs an XSLT transformation and writes output to a file.
        /// </summary>
        /// <param name="sourceXmlFile">Source XML file name.</param>
        /// <param name="xsltFileName">XSLT file name.</param>
        /// <param name="destinationFile">Destination file name.</param>
        public void TransformFileToFile(string sourceXmlFile, string xsltFileName, string destinationFile)
        {
            Transform(LoadXdm(sourceXmlFile), xsltFileName, destinationFile);
        }

        
        /// <summary>
        /// Reads a source XML file, runs an XSLT transformation and returns output string.
        /// </summary>
        /// <param name="sourceXmlFile">Source XML file name.</param>
        /// <param name="xsltFileName">XSLT file name.</param>
        /// <returns>Transformed content string.</returns>
        public String TransformFileToString(string sourceXmlFile, string xsltFileName)
        {
            StringWriter sw = new StringWriter();
            Transform(LoadXdm(sourceXmlFile), xsltFileName,
                new TextWriterDestination(new XmlTextWriter(sw)));
            return sw.ToString();
        }

        /// <summary>
        /// Reads a source XML file, runs an XSLT transformation and writes output to a buffer.
        /// </summary>
        /// <param name="sourceXmlFile">Source XML file name.</param>
        /// <param name="xsltFileName">XSLT file name.</param>
        /// <param name="size">Size of result in buffer.</param>
        /// 
        [NativeAPI.NativeAccessibleAttribute] 
        public void TransformFileToBuffer(string sourceXmlFile, string xsltFileName, out int size)
        {
            StringWriter sw = new StringWriter();
            Transform(LoadXdm(sourceXmlFile), xsltFileName,
                new TextWriterDestination(new XmlTextWriter(sw)));
            buffer = sw.ToString();
            // Size is the UTF-8 byte count, not the character count, because GetBuffer hands over
            // UTF-8 bytes. For example, "é" counts as 2. The result stays in buffer until the next
            // call overwrites it.
            size = utf8.GetByteCount(buffer);
        }

        /// <summary>
        /// Returns the result from previous transform.
        /// </summary>
        /// <param name="buffer">The result.</param>
        /// 
        [NativeAPI.NativeAccessibleAttribute] 
        public void GetBuffer(out string buffer)
        {
            // Returns null if TransformFileToBuffer has not yet run on this instance. Otherwise
            // returns the most recent result.
            buffer = this.buffer;
        }

        /// <summary>
        /// Runs anXSLT transformation on a given XML and writes output to a file.
        /// </summary>
        /// <param name="sourceXml">Source XML to transform as string.</param>
        /// <param name="xsltFileName">XSLT file name.</param>
        /// <param name="destinationFile">Destination file name.</param>
        [NativeAPI.NativeAccessibleAttribute] 
        public void TransformStringToFile(string sourceXml, string xsltFileName, string destinationFile)
        {
            Transform(TextToXdm(sourceXml), xsltFileName, destinationFile);
        }

        /// <summary>
        /// Runs anXSLT transformation on a given XML returns output string.
        /// </summary>
        /// <param name="sourceXml">Source XML to transform as string.</param>
        /// <param name="xsltFileName">XSLT file name.</param>
        /// <returns>Transformed content string.</returns>
        public string TransformStringToString(string sourceXml, string xsltFileName)
        {
            StringWriter sw = new StringWriter();
            Transform(TextToXdm(sourceXml), xsltFileName,
                new TextWriterDestination(new XmlTextWriter(sw)));
            return sw.ToString();
        }

        /// <summary>
        /// Sets transformation parameter.
        /// </summary>
        /// <param name="name">Parameter name.</param>
        /// <param name="value">Parameter XdmValue (see XdmValue.MakeValue()).</param>
        public void SetParameter(string name, XdmValue value)
        {
            // Setting the same name twice keeps the last value. Parameters apply to the next
            // transform only, because Transform clears them afterwards whether it succeeds or
            // throws.
            _transformParameters[name] = value;
        }

        /// <summary>
        /// Loads an XML file as xdm
        /// </summary>
        /// <param name="xmlFile">The file to load.</param>
        /// <returns>The XdmNode.</returns>
        public XdmNode LoadXdm(string xmlFile)
        {
            // Relative references in the source resolve against its folder. This base URI also
            // stays in effect for later string loads.
            _documentBuilder.BaseUri = MakeUri(new FileInfo(xmlFile));
            using (XmlTextReader reader = new XmlTextReader(new FileStream(xmlFile, FileMode.Open, FileAccess.Read)))
            {
                // With no resolver, external DTDs and entities are not fetched during parsing.
                reader.XmlResolver = null;
                return _documentBuilder.Build(reader);
            }
        }


        /// <summary>
        /// Loads an XML string as xdm
        /// </summary>
        /// <param name="xmlContent">The string to load.</param>
        /// <returns>The XdmNode.</returns>
        private XdmNode TextToXdm(string xmlContent)
        {
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xmlContent)))
            {
                // Same no-resolver rule as LoadXdm.
                reader.XmlResolver = null;
                return _documentBuilder.Build(reader);
            }
        }



        /// <summary>
        /// Runs XSLT transformation on loaded source XML.
        /// </summary>
        /// <param name="sourceXml">Source XML as xdm.</param>
        /// <param name="xsltFileName">Stylesheet file name.</param>
        /// <param name="destinationFile">Destination file name.</param>
        private void Transform(XdmNode sourceXml, string xsltFileName, string destinationFile)
        {
            // Disposing the writer flushes and closes the destination file, even when the
            // transform throws.
            using (XmlWriter writer = FormattedXmlWriter(destinationFile))
                Transform(sourceXml, xsltFileName,new TextWriterDestination(writer));
        }


        /// <summary>
        /// Runs XSLT transformation on loaded source XML.
        /// </summary>
        /// <param name="sourceXml">Source XML as xdm.</param>
        /// <param name="xsltFileName">Stylesheet file name.</param>
        /// <param name="destination">XML destination.</param>
        private void Transform(XdmNode sourceXml, string xsltFileName, Saxon.Api.XmlDestination destination) {

            XsltTransformer transformer = GetTransformer(xsltFileName);

            // Context, parameters and the run happen under one lock, so no other caller of this
            // transformer can interleave its own settings.
            lock (transformer) {

                transformer.InitialContextNode = sourceXml;
                // Recoverable XSLT errors become exceptions instead of being reported and skipped.
                transformer.RecoveryPolicy = RecoveryPolicy.DoNotRecover;

                // Set user parameters if exist
                foreach (KeyValuePair<string, XdmValue> pair in _transformParameters)
                    transformer.SetParameter(new QName(new XmlQualifiedName(pair.Key)), pair.Value);

                try {
                    transformer.Run(destination);
                }
                finally {
                    // Parameters are reset to null on the cached transformer, so the next run of
                    // this stylesheet on this thread does not inherit them.
                    foreach (KeyValuePair<string, XdmValue> pair in _transformParameters)
                        transformer.SetParameter(new QName(new XmlQualifiedName(pair.Key)), null);
                    _transformParameters.Clear();
                }
            }
        }

        /// <summary>
        /// Thread synchronized wrapper to accessing transformers.
        /// </summary>
        /// <param name="xsltFileName"></param>
        /// <returns></returns>
        private XsltTransformer GetTransformer(string xsltFileName) {

            // Only the file name part forms the key. The directory is used only to compile on
            // first use.
            string fileName = Path.GetFileName(xsltFileName);

            lock (Transformers) {

                KeyValuePair<string, Thread> transformerId  = new KeyValuePair<string,Thread> (fileName, Thread.CurrentThread);

                // Compilation happens once per file name and thread. Later edits to the stylesheet
                // file are not seen by a pair that is already cached.
                if (!Transformers.ContainsKey(transformerId))
                    Transformers[transformerId] = 
                        _xsltCompiler.Compile(MakeUri(new FileInfo(xsltFileName))).Load();
                
                return Transformers[transformerId];
            }
        }


        private Uri MakeUri(FileSystemInfo f)
        {
            return new Uri("file://" + f.FullName.Replace('\\', '/'));
        }


        /// <summary>
        /// Creates an indented XmlWriter that writes UTF-8 to a file.
        /// </summary>
        /// <param name="destinationFile">The destination file.</param>
        /// <returns>The writer.</returns>
        private static XmlWriter FormattedXmlWriter(string destinationFile)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.NewLineChars = "\n";
            // Newlines in the output are normalized to "\n" on every platform.
            settings.NewLineHandling = NewLineHandling.Replace;
            // The output must form a single well-formed document with one root element.
            settings.ConformanceLevel = ConformanceLevel.Document;
            return XmlWriter.Create(destinationFile, settings);
        }




        #region Static state helpers
        /// <summary>
        /// Collection of all XSLT objects for all SaxonTransformer instances.
        /// </summary>
        private static Dictionary<KeyValuePair<string, Thread>, XsltTransformer> g_transformers 
            = new Dictionary<KeyValuePair<string, Thread>, XsltTransformer>();

        /// <summary>
        /// Saxon processor (factory) object. Static member caching its instance.
        /// </summary>
        private static Processor g_processor 
            = new Processor(false);
        #endregion



        #region Persistent instance state

        /// <summary>
        /// Compiles stylesheet.
        /// </summary>
        private XsltCompiler _xsltCompiler;

        /// <summary>
        /// Builds input XML.
        /// </summary>
        private DocumentBuilder _documentBuilder;

        /// <summary>
        /// Holds transformation parameters if any.
        /// </summary>
        private Dictionary<string, XdmValue> _transformParameters;
        private string buffer;
        private UTF8Encoding utf8;
        #endregion
    }
}
