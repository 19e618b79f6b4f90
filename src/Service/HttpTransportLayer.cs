/*
 * Posts one XML file over HTTP with Basic authentication and message headers, stores the parsed
 * reply, and moves the file according to the outcome. Execute runs ExecuteTry through DoWithRetry,
 * which repeats an attempt after a WebException and passes any other exception on at once.
 * ExecuteTry branches on the root element. A reservation notification request is answered with a
 * built acknowledgement carrying its reservation id. Any other document is moved to processing,
 * posted with its root name as the action, then moved to sent. The fileInfo property is the state
 * shared across attempts.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using QuataDor.Config;
using QuataDor.Tools;

namespace QuataDor.Service
{
    public class HttpTransportLayer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(HttpTransportLayer));

        /// <summary>
        /// Tracks the file's current location. ExecuteTry reassigns it when the file moves to the
        /// processing folder and restores it after a WebException. SendDocument names the saved
        /// reply after its Name.
        /// </summary>
        public FileInfo fileInfo { get; private set; }

        public HttpTransportLayer(String filename)
        {
            fileInfo = new FileInfo(filename);
        }

        /// <summary>
        /// Builds the acknowledgement reply. The root is an OTA_HotelResNotifRS element in the OTA
        /// namespace without a year, with ResResponseType Commit. It holds the reservation id in a
        /// UniqueID of type RESERVATION, an empty Success element, and a TPA_Extension. This
        /// namespace is used even when the request came in the 2006 namespace.
        /// </summary>
        private XmlDocument BuildAcknowledgementDocument(string reservationId)
        {
            const string otaNamespace = "http://www.opentravel.org/OTA";
            XmlDocument doc = new XmlDocument();

            XmlElement resNotifRs = doc.CreateElement("OTA_HotelResNotifRS", otaNamespace);
            doc.AppendChild(resNotifRs);

            // These xmlns attributes only add declarations to the serialized text. The elements'
            // namespace comes from the CreateElement calls.
            resNotifRs.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            resNotifRs.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            resNotifRs.SetAttribute("xmlns", otaNamespace);

            resNotifRs.SetAttribute("EchoToken", "123456#abc");
            // TimeStamp is the current local time converted to UTC and written in XML date-time
            // form.
            resNotifRs.SetAttribute("TimeStamp", XmlConvert.ToString(System.DateTime.Now, System.Xml.XmlDateTimeSerializationMode.Utc));
            resNotifRs.SetAttribute("Target", CalreZoConfig.Instance.TargetPlatform.GetValue());
            resNotifRs.SetAttribute("Version", "1");
            resNotifRs.SetAttribute("ResResponseType", "Commit");

            XmlElement uniqueID = doc.CreateElement("UniqueID", otaNamespace);
            uniqueID.SetAttribute("Type", "RESERVATION");
            uniqueID.SetAttribute("ID", reservationId);
            resNotifRs.AppendChild(uniqueID);

            XmlElement success = doc.CreateElement("Success", otaNamespace);
            resNotifRs.AppendChild(success);

            XmlElement tpaExtension = doc.CreateElement("TPA_Extension", otaNamespace);
            XmlElement giveMeTheCC = doc.CreateElement("GiveMeTheCC", otaNamespace);
            tpaExtension.AppendChild(giveMeTheCC);
            resNotifRs.AppendChild(tpaExtension);

            return doc;
        }

        /// <summary>
        /// The identifier has the form "MID-&lt;CPAID&gt;-&lt;unix seconds&gt;-1-&lt;8 random
        /// digits&gt;", made by ElratecHelper, whose one Random serves all calls.
        /// </summary>
        private String GenerateMessageId()
        {
            return ElratecHelper.GenerateMessageId();
        }

        private String GenerateConversationId()
        {
            return ElratecHelper.GenerateConversationId();
        }

        /// <summary>
        /// Posts refDocument, saves the parsed reply in the response folder under the name of the
        /// file being sent, and returns that saved file. A new message id is made on each call, so
        /// every retry sends a different MessageId.
        /// </summary>
        private FileInfo SendDocument(XmlDocument refDocument, string conversationId, string refMessageId, String action, String urlString)
        {
            // Checked before any network call, so a missing response folder fails the attempt
            // before anything is sent.
            DirectoryScanner.Instance.CheckDirectory(CalreZoConfig.Instance.CalreZo.ResponseDir);

            String messageId = GenerateMessageId();

            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                // The Basic credential is the base64 of "login:password" in ASCII bytes, so any
                // non-ASCII character in either part becomes '?'.
                string encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(CalreZoConfig.Instance.EbXML.Elratec_Login + ":" + CalreZoConfig.Instance.EbXML.Elratec_Password));

                wc.Headers[HttpRequestHeader.Authorization] = String.Format("Basic {0}", encoded);
                wc.Headers.Add("Cache-Control", "no-cache");
                wc.Headers.Add("Pragma", "no-cache");
                wc.Headers.Add("content-type", "text/xml; charset=UTF-8");
                wc.Headers.Add("CPAID", CalreZoConfig.Instance.EbXML.CPAID);
                wc.Headers.Add("From", CalreZoConfig.Instance.EbXML.FromPartyid);
                wc.Headers.Add("ConversationId", conversationId);
                wc.Headers.Add("MessageId", messageId);
                wc.Headers.Add("RefMessageId", refMessageId);
                wc.Headers["User-Agent"] = "elratec";
                wc.Headers.Add("Action", action);
                wc.Headers.Add("Service", "HotelPropertyInformation");
                wc.Headers.Add("To", "ritota");

                // The request copy written to the debug log replaces the Authorization value with
                // asterisks, keeping the credentials out of the log.
                StringBuilder builder = new StringBuilder();
                builder.AppendLine();
                builder.AppendLine(String.Format("POST {0}", urlString));

                builder.AppendLine("[headers]");
                foreach (var key in wc.Headers.AllKeys)
                {
                    String value = String.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase) ? "*****" : wc.Headers[key];
                    builder.AppendLine(String.Format("{0}: {1}", key, value));
                }
                builder.AppendLine("[body]");
                builder.AppendLine(refDocument.OuterXml);

                log.Debug(builder.ToString());

                // UploadString throws WebException on transport failures and HTTP error statuses,
                // the only exception type DoWithRetry retries.
                String responseString = wc.UploadString(urlString, refDocument.OuterXml);

                XmlDocument xmlDocResponse = new XmlDocument();
                // A reply that is not well-formed XML throws here, before anything is saved. It is
                // not retried, because it is not a WebException.
                xmlDocResponse.LoadXml(responseString);

                String path = Path.Combine(CalreZoConfig.Instance.CalreZo.ResponseDir, fileInfo.Name);

                xmlDocResponse.UnixSave(path);

                log.DebugFormat("Enregistrement de la réponse dans <{0}>", path);

                // This XPath matches only an Error element in no namespace. Its text is logged. A
                // type attribute of exactly "3" lets the call return normally, and any other
                // value, or none, fails the send.
                XmlNode errorNode = xmlDocResponse.SelectSingleNode("//Error");

                if (errorNode != null)
                {
                    log.Error(errorNode.InnerText);

                    XmlAttribute typeAttribute = errorNode.Attributes["type"];

                    if (typeAttribute == null || typeAttribute.Value != "3")
                    {
                        throw new Exception(errorNode.InnerText);
                    }
                }

                return new FileInfo(path);
            }
        }

        /// <summary>
        /// Calls action with attempt numbers 1, 2 and so on until it returns. For example, with
        /// NbRetry 3, the first two WebExceptions each wait sleepPeriod and the third is rethrown.
        /// An NbRetry of 0 or less still makes one attempt and rethrows its first WebException. Any
        /// other exception is logged and rethrown at once.
        /// </summary>
        private void DoWithRetry(Action<int> action, TimeSpan sleepPeriod)
        {
            int attempts = CalreZoConfig.Instance.EbXML.NbRetry;

            int try_num = 0;

            while (true) 
            {
                try 
                { 
                    action(++try_num);
                    break;
                }
                catch (WebException wex)
                {
                    log.Error(wex.Message);

                    if (--attempts <= 0) 
                    {
                        //Rethrow any exceptions received on the last attempt
                        throw wex;
                    }

                    Console.WriteLine("Echec, nouvel essai dans {0} secondes", sleepPeriod.TotalSeconds);
                    Thread.Sleep(sleepPeriod);
                }
                catch(Exception ex)
                {
                    log.Error(ex.Message);

                    throw ex;
                }
            }
        }

        /// <summary>
        /// None means the root's xmlns attribute matched neither OTA namespace.
        /// </summary>
        enum OTAVer { None, v2001 /* 1.008 */, v2006 /* 2.002 */ }

        /// <summary>
        /// Reads only the literal xmlns attribute of the root element, so a document that binds the
        /// OTA namespace to a prefix yields None.
        /// </summary>
        OTAVer DetectOTAVersion(XmlDocument doc)
        {
            if (doc != null && doc.DocumentElement != null)
            {
                XmlAttribute xmlns = doc.DocumentElement.Attributes["xmlns"];

                if (xmlns != null)
                {
                    if (xmlns.Value == "http://www.opentravel.org/OTA")
                    {
                        return OTAVer.v2001;
                    }
                    else if (xmlns.Value == "http://www.opentravel.org/OTA/2006/01")
                    {
                        return OTAVer.v2006;
                    }
                }
            }

            return OTAVer.None;
        }

        /// <summary>
        /// Makes one attempt to send fileInfo. num is the attempt number from DoWithRetry and is
        /// used only in the console and log messages.
        /// </summary>
        private void ExecuteTry(int num)
        {
            if (num == 1)
            {
                Console.WriteLine("Envoi du fichier <{0}>", fileInfo.FullName);
                log.InfoFormat("Envoi du fichier <{0}>", fileInfo.FullName);
            }
            else
            {
                Console.WriteLine("Essai {0}, Envoi du fichier <{1}>", num, fileInfo.FullName);
                log.InfoFormat("Essai {0}, Envoi du fichier <{1}>", num, fileInfo.FullName);
            }

            // A missing file throws a plain Exception, which DoWithRetry does not retry.
            if (!fileInfo.Exists)
            {
                throw new Exception(String.Format("Fichier non trouvé <{0}>", fileInfo.FullName));
            }

            // Keeps the location at the start of the attempt, so a WebException can move the file
            // back there for the next attempt.
            FileInfo tempFileInfo = fileInfo;

            XmlDocument xmlDocument = XmlHelper.LoadFileToXmlDocument(fileInfo);

            String rootName = XmlHelper.RootElementLocalName(xmlDocument);

            // An empty root name sends the file to the error folder here, outside the try block
            // below.
            if (rootName == String.Empty)
            {
                DirectoryScanner.Instance.MoveFileToErrorFolder(fileInfo);
                throw new Exception("Fichier vide");
            }

            // A case-insensitive match of the root local name selects the acknowledgement path.
            bool isAcknowledgment = rootName.ToLower() == "OTA_HotelResNotifRQ".ToLower();

            log.DebugFormat("acquittement={0}", isAcknowledgment);

            try
            {
                if (isAcknowledgment)
                {
                    // An unrecognised namespace throws inside the try block, so the request file
                    // goes to the error folder.
                    OTAVer ota_version = DetectOTAVersion(xmlDocument);

                    switch (ota_version)
                    {
                        case OTAVer.None:
                            throw new Exception("Impossible d'identifier la version d'OTA !");

                        case OTAVer.v2001:
                            log.Debug("format: OTA 2001 détecté");
                            break;
                            
                        case OTAVer.v2006:
                            log.Debug("format: OTA 2006 détecté");
                            break;
                            
                    }

                    string reservationId = string.Empty;

                    // Binding prefix x to the detected namespace lets the same XPath expressions
                    // below work for both versions.
                    XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlDocument.NameTable);

                    switch (ota_version)
                    {
                        case OTAVer.v2001:
                            nsManager.AddNamespace("x", "http://www.opentravel.org/OTA");
                            break;

                        case OTAVer.v2006:
                            nsManager.AddNamespace("x", "http://www.opentravel.org/OTA/2006/01");
                            break;
                    }

                    // The request's ConversationId and MessageId are sent back as headers, the
                    // MessageId under the name RefMessageId.
                    string conversationId = XmlHelper.SelectSingleValueNode(xmlDocument, "//x:OTA_HotelResNotifRQ/@ConversationId", nsManager);

                    log.DebugFormat("conversationId={0}", conversationId);

                    string refMessageId = XmlHelper.SelectSingleValueNode(xmlDocument, "//x:OTA_HotelResNotifRQ/@MessageId", nsManager);
                    
                    log.DebugFormat("refMessageId={0}", refMessageId);

                    switch (ota_version)
                    {
                        case OTAVer.v2001:
                            // For the 2001 format, the reservation id is the ID attribute of the
                            // UniqueID element whose Type is RESERVATION.
                            XmlNode nUniqueId = xmlDocument.SelectSingleNode("//x:OTA_HotelResNotifRQ/x:UniqueID[@Type='RESERVATION']/@ID", nsManager);
                            if (nUniqueId != null && nUniqueId.Value != null)
                            {
                                reservationId = nUniqueId.Value;
                                log.DebugFormat("réservation: {0}", reservationId);
                            }
                            break;

                        case OTAVer.v2006:
                            // translate() lower-cases ResID_Source, because XPath 1.0 has no
                            // case-insensitive comparison, so any casing of "elratec" matches.
                            XmlNode nHotelResID = xmlDocument.SelectSingleNode("//x:HotelReservationIDs/x:HotelReservationID[translate(@ResID_Source,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='elratec']/@ResID_Value", nsManager);
                            if (nHotelResID != null && nHotelResID.Value != null)
                            {
                                reservationId = nHotelResID.Value;
                                log.DebugFormat("réservation: {0}", reservationId);
                            }
                            break;
                    }

                    // If no reservation id is found, this throws and the request file is moved to
                    // the error folder.
                    if (string.IsNullOrEmpty(reservationId))
                    {
                        throw new Exception("Impossible de trouver le numéro de réservation !");
                    }

                    XmlDocument resNotifRs = BuildAcknowledgementDocument(reservationId);

                    // The acknowledgement is saved in the sent folder as the reservation id plus
                    // ".xml", with a numbered suffix if that name is taken. It is saved before
                    // posting, so the file exists even when the send fails.
                    String acknowledgmentFilename = DirectoryScanner.Instance.UniqueFileName(Path.Combine(CalreZoConfig.Instance.CalreZo.SentDir, String.Format("{0}.xml", reservationId)));

                    resNotifRs.UnixSave(acknowledgmentFilename);

                    FileInfo resultFileInfo = SendDocument(resNotifRs, conversationId, refMessageId, "Acknowledgment", CalreZoConfig.Instance.Mail.UrlAcknowledgement);

                    if (resultFileInfo.Exists)
                    {
                        // The saved reply moves from the response folder to the incoming folder as
                        // "ACK-" plus the request file's name. On this path the request file stays
                        // where it was after a successful send.
                        String newIncomingFilename = DirectoryScanner.Instance.UniqueFileName(Path.Combine(CalreZoConfig.Instance.CalreZo.IncomingDir, String.Format("ACK-{0}", fileInfo.Name)));
                        File.Move(resultFileInfo.FullName, newIncomingFilename);
                    }
                }
                else
                {
                    // The file moves to processing before posting. fileInfo now points there, so
                    // the catch blocks act on the file in its new place.
                    fileInfo = DirectoryScanner.Instance.MoveFileToProcessingFolder(fileInfo);

                    // A fresh conversation id and an empty RefMessageId are used, and the root
                    // element name becomes the Action header.
                    SendDocument(xmlDocument, GenerateConversationId(), String.Empty, rootName, CalreZoConfig.Instance.EbXML.Url);

                    DirectoryScanner.Instance.MoveFileToSentFolder(fileInfo);
                }
            }
            catch (WebException wex)
            {
                // On a network failure, the file returns to its location from the start of the
                // attempt and fileInfo is restored, so the next retry finds it. The exception then
                // reaches DoWithRetry.
                File.Move(fileInfo.FullName, tempFileInfo.FullName);
                fileInfo = tempFileInfo;

                throw wex;
            }
            catch (Exception ex)
            {
                // Any other failure moves the file, from wherever it now is, to the error folder
                // and rethrows. DoWithRetry passes that exception on without retrying.
                DirectoryScanner.Instance.MoveFileToErrorFolder(fileInfo);

                throw ex;
            }
        }

        public void Execute()
        {
            // The five-argument TimeSpan constructor takes days, hours, minutes, seconds and
            // milliseconds, so RetryInterval is read as milliseconds between attempts.
            DoWithRetry(ExecuteTry, new TimeSpan(0, 0, 0, 0, CalreZoConfig.Instance.EbXML.RetryInterval));
        }
    }
}
