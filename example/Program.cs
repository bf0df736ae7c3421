using System;
using System.IO;
using System.Text;

namespace Soldemex.Xml.Example
{
    /// <summary>
    /// Does the native Soldemex host's part: starts the bridge as the host loads it, then transforms through napaapi's native calls only.
    /// Usage: source.xml style.xsl out.xml
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            byte[] sourceXmlFile = Encoding.UTF8.GetBytes(args[0]);
            byte[] xsltFileName = Encoding.UTF8.GetBytes(args[1]);
            byte[] destinationFile = Encoding.UTF8.GetBytes(args[2]);

            // Registers the hooks that every napaapi call below goes through, so it has to come
            // first.
            SaxonUtilSoldemexAssemblyInitializer.Initialize();

            IntPtr transformer = Napaapi.SaxonTransformer_BeginTransform();
            // Native calls cannot throw into this code; a failure shows only as error state, so it
            // is checked after each call.
            ExitOnError();

            Napaapi.SaxonTransformer_TransformFileToBuffer(transformer, sourceXmlFile, sourceXmlFile.Length, xsltFileName, xsltFileName.Length, out int size);
            ExitOnError();

            byte[] buffer = new byte[size];
            Napaapi.SaxonTransformer_GetBuffer(transformer, buffer, buffer.Length, out int length);
            ExitOnError();
            Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, length));

            // This call takes the source's content rather than its path, so the file is read here.
            byte[] sourceXml = Encoding.UTF8.GetBytes(File.ReadAllText(args[0]));
            Napaapi.SaxonTransformer_TransformStringToFile(transformer, sourceXml, sourceXml.Length, xsltFileName, xsltFileName.Length, destinationFile, destinationFile.Length);
            ExitOnError();

            Napaapi.SaxonTransformer_EndTransform(transformer);
            ExitOnError();
            return 0;
        }

        /// <summary>
        /// Prints the message of a call that failed, and exits non-zero.
        /// </summary>
        static void ExitOnError()
        {
            string error = Napaapi.GetSoldemexErrorState();
            if (error.Length > 0)
            {
                Console.Error.WriteLine("error: " + error);
                Environment.Exit(1);
            }
        }
    }
}
