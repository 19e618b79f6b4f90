/*
 * Static XML helpers: XPath lookups that fall back to an empty string or a given default instead
 * of null, element appending, and file loading. LoadFileToXmlDocument picks a text encoding from
 * the file's first line and parses the text. On a parse error it retries once, after removing a
 * doubled closing quote after numeric attribute values. DirectoryScanner classifies the loaded
 * files with RootElementLocalName.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using log4net;

namespace QuataDor.Tools
{
    public class XmlHelper
    {
        // Logging 

        private static readonly log4net.ILog log =
                    log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the InnerText of the first match, which joins all descendant text for an
        /// element; no match gives an empty string.
        /// </summary>
        public static string SelectSingleTextNode(XmlNode rootNode, string xpath)
        {
            string result = @"";
            XmlNode node = rootNode.SelectSingleNode(xpath);
            if (node != null)
            {
                result = node.InnerText ?? @"";
            }

            return result;
        }

        /// <summary>
        /// Uses Value rather than InnerText, so an XPath that ends on an element yields an empty
        /// string; it suits attribute or text() nodes.
        /// </summary>
        public static string SelectSingleValueNode(XmlDocument doc, string xpath, XmlNamespaceManager nsmgr)
        {
            string result = @"";
            XmlNode node = doc.SelectSingleNode(xpath, nsmgr);
            if (node != null)
            {
                result = node.Value ?? @"";
            }

            return result;
        }

        /// <summary>
        /// Example: "42" gives 42, while a missing node, "" or "4x" gives defaultValue.
        /// </summary>
        public static int SelectSingleIntNode(XmlNode rootNode, string xpath, int defaultValue)
        {
            int result = defaultValue;
            if (int.TryParse(XmlHelper.SelectSingleTextNode(rootNode, xpath), out int value))
            {
                result = value;
            }

            return result;
        }

        public static void AppendXmlValue(XmlNode rootNode, string key, string value)
        {
            // The new element is created without a namespace; setting InnerText escapes any markup
            // characters in value.
            XmlElement element = rootNode.OwnerDocument.CreateElement(key);
            rootNode.AppendChild(element);
            element.InnerText = value;
        }


        public static string RootElementLocalName(XmlDocument doc)
        {
            string result = @"";
            if (doc.DocumentElement != null)
            {
                result = doc.DocumentElement.LocalName ?? @"";
            }

            return result;
        }


        public static XmlDocument LoadFileToXmlDocument(FileInfo fi)
        {
            string xml = string.Empty;

            // The reader is used only to peek at the first line; the content is read again in full
            // below.
            using (StreamReader reader = new StreamReader(fi.FullName))
            {
                string rawLine = reader.ReadLine();
                // Only a first line that starts exactly with <?xml counts; anything else,
                // including an empty file, takes the Latin-1 branch.
                if (rawLine != null && rawLine.StartsWith("<?xml"))
                {
                    // Read with the encoding that the declaration names
                    using (XmlTextReader declaration = new XmlTextReader(fi.FullName))
                    {
                        declaration.Read();
                        xml = File.ReadAllText(fi.FullName, declaration.Encoding);
                    }
                }
                else
                {
                    // If there is no <?xml line in the XML file, force a Utf-8 Encoding
                    xml = @"<?xml version=""1.0"" encoding=""utf-8"" ?>" + '\n' + File.ReadAllText(fi.FullName, Encoding.GetEncoding("iso-8859-1"));
                    Encoding iso = Encoding.GetEncoding("iso-8859-1");
                    Encoding utf8 = Encoding.UTF8;

                    var isoBytes = iso.GetBytes(xml);
                    var utfBytes = Encoding.Convert(iso, utf8, isoBytes);
                    xml = utf8.GetString(utfBytes);
                }
                
                // try to correct some slight formatting problems, e,g. EFACT D01B INHOUSE sample file is not valid
                XmlDocument result = new XmlDocument();
                try
                {
                    result.LoadXml(xml);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Fichier Xml invalide: {0}\nTentative de réparation", ex.Message);
                    Regex re = new Regex(@"=""(\d*)""""", RegexOptions.Compiled | RegexOptions.CultureInvariant);   // Find '="12""'
                    if (re.IsMatch(xml))
                    {
                        xml = re.Replace(xml, @"=""$1"""); // Transform '="12""' in '="12"'
                    }

                    // If the repaired text still fails, this throws to the caller, and
                    // FetchFilesToSend then treats the file as invalid.
                    result.LoadXml(xml);
                }

                return result;
            }
        }
    }
}
