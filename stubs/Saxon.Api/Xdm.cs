// Stand-in for Saxon-HE's .NET API (Saxon.Api): values, names and destinations that SaxonTransformer uses,
// in the forms that System.Xml.Xsl.XslCompiledTransform takes.
using System;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

namespace Saxon.Api
{
    /// <summary>
    /// A value that can be passed to a stylesheet.
    /// </summary>
    public class XdmValue
    {
        internal XdmValue(object value)
        {
            Value = value;
        }

        /// <summary>
        /// Makes a value of a string, a bool or a number.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The XdmValue.</returns>
        public static XdmValue MakeValue(object value)
        {
            // Any number becomes a double here, where Saxon makes an int an xs:integer.
            return new XdmValue(value is string || value is bool ? value : Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The value as XslCompiledTransform takes it.
        /// </summary>
        internal object Value { get; }
    }

    /// <summary>
    /// A node of a built document.
    /// </summary>
    public class XdmNode : XdmValue
    {
        internal XdmNode(XPathNavigator navigator) : base(navigator)
        {
        }

        internal XPathNavigator Navigator
        {
            get { return (XPathNavigator)Value; }
        }
    }

    /// <summary>
    /// A qualified name.
    /// </summary>
    public class QName
    {
        /// <summary>
        /// Makes a name of an XmlQualifiedName.
        /// </summary>
        /// <param name="name">The name.</param>
        public QName(XmlQualifiedName name)
        {
            Name = name;
        }

        internal XmlQualifiedName Name { get; }
    }

    /// <summary>
    /// Where a transformation's result goes.
    /// </summary>
    public abstract class XmlDestination
    {
        internal XmlWriter Writer { get; set; }
    }

    /// <summary>
    /// Writes a transformation's result to an XmlWriter.
    /// </summary>
    public class TextWriterDestination : XmlDestination
    {
        /// <summary>
        /// Makes a destination of a writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public TextWriterDestination(XmlWriter writer)
        {
            Writer = writer;
        }
    }
}
