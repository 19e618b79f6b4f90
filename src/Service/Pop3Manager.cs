/*
 * Holds a single instance that reads the POP3 mailbox named in CalreZoConfig.Instance.Mail,
 * connecting with SSL enabled. FetchAll walks the messages and passes each one to ExtractMessage.
 * ExtractMessage parses the key=value lines of the plain-text body into a small Mail document
 * through metaToXml, and requires MessageId, Action and ConversationId. It then stamps
 * ConversationId and MessageId on the root of the first attachment's XML and saves it in
 * IncomingDir. Once a file is saved, FetchAll deletes the message from the server and hands the
 * file to HttpTransportLayer. The two test methods open the same connection and report only the
 * message count.
 */
using log4net;
using OpenPop.Pop3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using QuataDor.Config;
using QuataDor.Tools;

namespace QuataDor.Service {
    /// <summary>
    /// The instance is created eagerly by the static field and the constructor is private, so
    /// Instance is the only way in.
    /// </summary>
    class Pop3Manager {

        private static readonly ILog log = LogManager.GetLogger(typeof(Pop3Manager));
        private static readonly Pop3Manager instance = new Pop3Manager();

        /// <summary>
        /// Empêche l'instanciation côté cliant via  le mot clé public.
        /// </summary>
        private Pop3Manager() {
            // rien ici 
        }

        /// <summary>
        /// Accède à l'unique instance de la classe.
        /// </summary>
        public static Pop3Manager Instance {
            get { return instance; }
        }

        /// <summary>
        /// fetch all mails in pop3 box
        /// </summary>
        public void FetchAll() {
            Console.WriteLine("Récupération des mails");
            log.Info("Récupération des mails");
            using (Pop3Client p3 = new Pop3Client()) {
                Console.WriteLine("Serveur: {0}:{1}", CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port);
                Console.WriteLine("Compte: {0}", CalreZoConfig.Instance.Mail.User);
                try {
                    // A failure to connect, authenticate or count lands in the outer catch, and
                    // then no message is processed.
                    p3.Connect(CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port, true);
                    p3.Authenticate(CalreZoConfig.Instance.Mail.User, CalreZoConfig.Instance.Mail.Password);
                    int messageCount = p3.GetMessageCount();
                    log.InfoFormat("{0} message(s)", messageCount);
                    Console.WriteLine("{0} message(s)", messageCount);
                    // POP3 message numbers start at 1, so counting down from messageCount to 1
                    // visits each message once with the same index used by GetMessage and
                    // DeleteMessage.
                    for (int i = messageCount; i > 0; i--) {
                        // Retrieve an OpenPop.Net.Message object that represents the whole message. The Message object can later be used to retrieve the different MIME parts.
                        OpenPop.Mime.Message message = p3.GetMessage(i);

                        // If ExtractMessage throws, DeleteMessage is skipped and the message stays
                        // on the server. If the transport fails after deletion, the saved file
                        // stays in IncomingDir and the error is written only to the console.
                        try {
                            FileInfo messageFile = this.ExtractMessage(message);
                            // Delete retrieved message from server once it is saved
                            p3.DeleteMessage(i);
                            try {
                                HttpTransportLayer htl = new HttpTransportLayer(messageFile.FullName);
                                htl.Execute();
                            }
                            catch (Exception e) {
                                Console.WriteLine("ERREUR: {0}", e.Message);
                            }
                        }
                        catch (Exception ex) {
                            Console.WriteLine("ERREUR: message invalide !");
                            log.Error(ex.Message);
                        }
                    }

                }
                catch (Exception e) {
                    Console.WriteLine("> ERREUR: {0}", e.Message);
                    log.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// Console-only variant of TestMailConfiguration; it logs nothing and returns nothing.
        /// </summary>
        public void EchoTestMailConfiguration() {
            using (Pop3Client p3 = new Pop3Client()) {
                Console.WriteLine("> Serveur: {0}:{1}", CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port);
                Console.WriteLine("> Compte: {0}", CalreZoConfig.Instance.Mail.User);
                try {
                    p3.Connect(CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port, true);
                    Console.WriteLine("> Connexion OK");
                    p3.Authenticate(CalreZoConfig.Instance.Mail.User, CalreZoConfig.Instance.Mail.Password);
                    int messageCount = p3.GetMessageCount();
                    Console.WriteLine("{0} message(s)", messageCount);
                }
                catch (Exception e) {
                    Console.WriteLine("> ERREUR: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Used by the form: connection, authentication or count errors come back as "ERREUR: ..."
        /// text instead of an exception.
        /// </summary>
        public string TestMailConfiguration() {
            using (Pop3Client p3 = new Pop3Client()) {
                Console.WriteLine("> Serveur: {0}:{1}", CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port);
                Console.WriteLine("> Compte: {0}", CalreZoConfig.Instance.Mail.User);
                try {
                    p3.Connect(CalreZoConfig.Instance.Mail.Host, CalreZoConfig.Instance.Mail.Port, true);
                    Console.WriteLine("> Connexion OK");
                    p3.Authenticate(CalreZoConfig.Instance.Mail.User, CalreZoConfig.Instance.Mail.Password);
                    int messageCount = p3.GetMessageCount();
                    return string.Format("Connexion OK: {0} message(s)", messageCount);
                }
                catch (Exception e) {
                    return string.Format("ERREUR: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the saved file; every path that does not save ends in the final throw, and a
        /// non-XML attachment makes LoadXml throw XmlException.
        /// </summary>
        public FileInfo ExtractMessage(OpenPop.Mime.Message message) {
            DirectoryScanner.Instance.CheckDirectory(CalreZoConfig.Instance.CalreZo.IncomingDir);

            log.Info("Lecture du message");
            // A missing address or subject is logged as "?".
            string sender = message.Headers.From.Address ?? "?";
            string subject = message.Headers.Subject ?? "?";
            log.InfoFormat("De: {0}", sender);
            log.InfoFormat("Sujet: {0}", subject);

            // Plain/Text
            OpenPop.Mime.MessagePart plainText = message.FindFirstPlainTextVersion();
            if (plainText != null) {
                log.InfoFormat("\n{0}", plainText.GetBodyAsText());

                // Extract attachements
                List<OpenPop.Mime.MessagePart> attachements = message.FindAllAttachments();
                // Only the first attachment is kept; any others are ignored.
                if (attachements.Count() > 0) {
                    OpenPop.Mime.MessagePart firstAttachement = attachements.First();
                    // Example: the body "MessageId=42\r\nAction=Book\r\nConversationId=c1" gives
                    // <Mail><MessageId>42</MessageId><Action>Book</Action><ConversationId>c1</ConversationId></Mail>.
                    XmlDocument meta = metaToXml(plainText.GetBodyAsText());

                    // get mandatory informations
                    string messageId = null;
                    string messageAction = null;
                    string conversationId = null;

                    XmlNode node = null;
                    node = meta.SelectSingleNode("Mail/MessageId");
                    if (node != null) {
                        messageId = node.InnerText;
                    }
                    node = meta.SelectSingleNode("Mail/Action");
                    if (node != null) {
                        messageAction = node.InnerText;
                    }
                    node = meta.SelectSingleNode("Mail/ConversationId");
                    if (node != null) {
                        conversationId = node.InnerText;
                    }

                    // All three values must be non-empty; when one is missing, control falls past
                    // the else block to the throw at the end.
                    if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(messageAction) || string.IsNullOrEmpty(conversationId)) {
                        Console.WriteLine("ERREUR: message invalide <{0}>: {1}", sender, subject);
                        log.ErrorFormat("message invalide <{0}>: {1}", sender, subject);
                    }
                    else {

                        string message_ = string.Format("message {0}: {1}", messageId, messageAction);
                        log.Info(message_);
                        Console.WriteLine("> " + message_);

                        XmlDocument xmlDocument = new XmlDocument();

                        xmlDocument.LoadXml(firstAttachement.GetBodyAsText());

                        XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
                        namespaceManager.AddNamespace("x", "http://www.opentravel.org/OTA");

                        // The default token is the current Unix time in whole seconds. It is
                        // replaced by the EchoToken attribute of OTA_HotelResNotifRQ in the OTA
                        // namespace when that attribute is present and not empty; other roots keep
                        // the timestamp.
                        string echoToken = TimeStamp.UnixTimeStampUTC().ToString();

                        XmlNode nodeEcho = xmlDocument.SelectSingleNode("//x:OTA_HotelResNotifRQ/@EchoToken", namespaceManager);
                        if (nodeEcho != null && nodeEcho.Value != null && nodeEcho.Value != "") {
                            echoToken = nodeEcho.Value;
                        }

                        // add ConversationId
                        if (xmlDocument.DocumentElement != null) {
                            XmlAttribute attr = xmlDocument.CreateAttribute("ConversationId");
                            attr.Value = conversationId;
                            xmlDocument.DocumentElement.Attributes.Append(attr);

                            attr = xmlDocument.CreateAttribute("MessageId");
                            attr.Value = messageId;
                            xmlDocument.DocumentElement.Attributes.Append(attr);
                        }

                        // Name pattern echoToken-root-NN.xml. For token 123 and root
                        // OTA_HotelResNotifRQ the first try is 123-OTA_HotelResNotifRQ-00.xml; if
                        // that file exists, -01 is tried, and so on. D2 pads to at least two
                        // digits, so 100 gives "100".
                        int occurence = 0;
                        bool isSaved = true;
                        while (isSaved) {
                            string fileName = string.Format("{0}-{1}-{2}.xml", echoToken, XmlHelper.RootElementLocalName(xmlDocument), occurence.ToString("D2"));
                            string fileToSave = Path.Combine(CalreZoConfig.Instance.CalreZo.IncomingDir, fileName);
                            // The token comes from the attachment and may contain separators or
                            // "..", so each candidate path must resolve inside IncomingDir or the
                            // message is rejected.
                            if (!IsInsideDirectory(fileToSave, CalreZoConfig.Instance.CalreZo.IncomingDir)) {
                                Console.WriteLine("ERREUR: message invalide <{0}>: {1}", sender, subject);
                                log.ErrorFormat("nom de fichier invalide <{0}>: {1}", sender, fileName);
                                throw new Exception("Message invalide");
                            }
                            if (File.Exists(fileToSave)) {
                                occurence++;
                            }
                            else {
                                xmlDocument.UnixSave(fileToSave);
                                isSaved = false;

                                return new FileInfo(fileToSave);
                            }
                        }
                    }
                }
            }
            // Reached when there is no plain-text part, no attachment, or a required meta field is
            // missing.
            throw new Exception("Message invalide");
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets exactly one trailing separator, so base
        /// "C:\in" becomes "C:\in\" and "C:\inbox\f.xml" is refused. Case is ignored, and an empty
        /// base means the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDir) {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits only on "\r\n". A line with exactly one "=" becomes an element, so "A=b=c" and
        /// "A" are dropped. A key that is not a valid XML name makes CreateElement throw, and
        /// duplicate keys give duplicate elements, of which SelectSingleNode later takes the first.
        /// </summary>
        private XmlDocument metaToXml(string input) {
            XmlDocument doc = new XmlDocument();

            XmlElement eMail = doc.CreateElement("Mail");
            doc.AppendChild(eMail);

            foreach (var line in input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                var keys = line.Split('=');
                if (keys.Count() == 2) {
                    XmlElement e = doc.CreateElement(keys[0]);
                    e.InnerText = keys[1];
                    eMail.AppendChild(e);
                }
            }

            return doc;
        }
    }
}
