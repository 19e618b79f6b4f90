/*
 * Adds UnixSave, which writes a document's OuterXml to a file after turning CRLF into LF and " />"
 * into "/>", replacing any existing file.
 */
using System;
using System.IO;
using System.Xml;
using log4net;

namespace QuataDor.Tools
{
    public static class XmlDocumentExtension
    {
        // Logging 

        private static readonly log4net.ILog log =
                log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void UnixSave(this XmlDocument document, string filename)
        {
            string xml = document.OuterXml;
            xml = xml.Replace("\r\n", "\n");
            xml = xml.Replace(" />", "/>");
            File.WriteAllText(filename, xml);
        }
    }
}
