/*
 * Gives small XML helpers used when saving and reading message files. UnixSave writes a document's
 * OuterXml with LF line ends and no space before "/>". The replacements apply to the whole string,
 * text content included. The XmlHelper readers return "" or a given default when a node is
 * missing, and RootElementLocalName supplies the root part of saved file names.
 * LoadFileToXmlDocument picks a text encoding from the file's first line and retries the parse
 * once after one repair.
 */
using log4net;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace QuataDor {
    public static class XmlDocumentExtension {
        private static readonly ILog log = LogManager.GetLogger(typeof(XmlDocumentExtension));

        /// <summary>
        /// File.WriteAllText with no encoding writes UTF-8 without a BOM; an existing declaration
        /// inside OuterXml is not changed.
        /// </summary>
        public static void UnixSave(this XmlDocument document, string filename) {
            string xml = document.OuterXml;
            xml = xml.Replace("\r\n", "\n");
            xml = xml.Replace(" />", "/>");

            File.WriteAllText(filename, xml);
        }
    }
    public class XmlHelper {
        private static readonly ILog log = LogManager.GetLogger(typeof(XmlHelper));

        /// <summary>
        /// A missing node gives "". InnerText joins the text of all descendants.
        /// </summary>
        public static string SelectSingleTextNode(XmlNode rootNode, string xpath) {
            string value = "";
            XmlNode node = rootNode.SelectSingleNode(xpath);
            if (node != null) {
                value = node.InnerText ?? "";
            }
            return value;
        }

        /// <summary>
        /// Value suits attributes; an element's Value is null, so selecting an element returns "".
        /// </summary>
        public static string SelectSingleValueNode(XmlDocument doc, string xpath, XmlNamespaceManager nsmgr) {
            string value = "";
            XmlNode node = doc.SelectSingleNode(xpath, nsmgr);
            if (node != null) {
                value = node.Value ?? "";
            }
            return value;
        }

        /// <summary>
        /// Text "12" gives 12, while a missing node, "", "abc" or "1.5" gives defaultValue.
        /// </summary>
        public static int SelectSingleIntNode(XmlNode rootNode, string xpath, int defaultValue) {
            int value = defaultValue;
            int tmpValue = 0;
            if (int.TryParse(SelectSingleTextNode(rootNode, xpath), out tmpValue)) {
                value = tmpValue;
            }
            return value;
        }

        /// <summary>
        /// rootNode must belong to a document; for an XmlDocument passed itself, OwnerDocument is
        /// null.
        /// </summary>
        public static void AppendXmlValue(XmlNode rootNode, string key, string value) {
            XmlElement node = rootNode.OwnerDocument.CreateElement(key);
            rootNode.AppendChild(node);
            node.InnerText = value;
        }

        /// <summary>
        /// LocalName drops any prefix, so root "x:Foo" gives "Foo"; a document without a root gives
        /// "".
        /// </summary>
        public static string RootElementLocalName(XmlDocument doc) {
            string value = "";
            if (doc.DocumentElement != null) {
                value = doc.DocumentElement.LocalName ?? "";
            }
            return value;
        }

        /// <summary>
        /// Loads as a file to XML document.
        /// </summary>
        /// <param name="fi">The fi.</param>
        /// <returns></returns>
        public static XmlDocument LoadFileToXmlDocument(FileInfo fi) {
            string content = string.Empty;

            using (StreamReader streamReader = new StreamReader(fi.FullName)) {
                string first_line = streamReader.ReadLine();
                if (first_line != null && first_line.StartsWith("<?xml")) {
                    // Read with the encoding that the declaration names
                    using (XmlTextReader declaration = new XmlTextReader(fi.FullName)) {
                        // One Read moves onto the declaration, after which Encoding reports the
                        // declared encoding, and the whole file is read again with it.
                        declaration.Read();
                        content = File.ReadAllText(fi.FullName, declaration.Encoding);
                    }
                }
                else {
                    // Without a declaration the file is read as ISO-8859-1 and a UTF-8 declaration
                    // is put in front, so LoadXml sees a complete document.
                    string contentToConvert = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" + File.ReadAllText(fi.FullName, Encoding.GetEncoding("iso-8859-1"));

                    Encoding source = Encoding.GetEncoding("iso-8859-1");
                    Encoding target = Encoding.UTF8;

                    byte[] sourceBytes = source.GetBytes(contentToConvert);
                    byte[] convertedBytes = Encoding.Convert(source, target, sourceBytes);
                    content = target.GetString(convertedBytes);
                }
            }

            // to Xml
            XmlDocument doc = new XmlDocument();
            // Only one repair attempt is made; if the second LoadXml fails too, its exception
            // reaches the caller.
            try {
                doc.LoadXml(content);
            }
            catch (Exception e) {
                log.ErrorFormat("Fichier Xml invalide: {0}\nTentative de réparation", e.Message);

                // répare les nombres mal construits !
                Regex re = new Regex("=\"(\\d*)\"\"", RegexOptions.CultureInvariant | RegexOptions.Compiled);
                if (re.IsMatch(content)) {
                    content = re.Replace(content, "=\"$1\"");
                }
                doc.LoadXml(content);
            }

            return doc;
        }



    }
}
