/*
 * Holds one process-wide configuration, read from an XML file whose root is Config and which has
 * the sections Mail, CalreZo and EbXML. Load fills each nested section from its node, then works
 * out TargetPlatform from the two configured URLs and records the outcome in loadingInfo.
 * echoTestConfig and CreateDirectories then read the folder paths from the CalreZo section. The
 * transport layer reads these same sections through Instance for its credentials, headers, URLs,
 * retry settings and folders.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using QuataDor.Service;
using QuataDor.Tools;

namespace QuataDor.Config
{
    /// <summary>
    /// Process-wide configuration read from one XML file. Load must run before any other part of
    /// the program reads these sections.
    /// </summary>
    public class CalreZoConfig
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CalreZoConfig));
        private static readonly CalreZoConfig instance = new CalreZoConfig();

        /// <summary>
        /// An empty static constructor stops the type from being marked beforefieldinit, so the
        /// singleton above is created when the class is first used rather than at a time the
        /// runtime chooses.
        /// </summary>
        static CalreZoConfig() { }

        public enum Target { Unknown, Test, Production }

        public struct LoadingInfo 
        { 
            public FileInfo fileInfo { get; set; } 
            public bool success { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Holds the enum's first value, Unknown, until Load has finished its URL check.
        /// </summary>
        public Target TargetPlatform;
        /// <summary>
        /// Stays null until Load has run, so echoTestConfig can tell "never loaded" apart from
        /// "loaded with an error".
        /// </summary>
        public LoadingInfo? loadingInfo = null;

        XmlDocument xmlDoc = new XmlDocument();
        public MailSection Mail = new MailSection();
        public CalreZoSection CalreZo = new CalreZoSection();
        public EbXMLSection EbXML = new EbXMLSection();

        private CalreZoConfig() { }

        public static CalreZoConfig Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Records the result in loadingInfo whether loading succeeds or fails, so that -test can
        /// report a bad file. On failure the exception is rethrown and the sections may be only
        /// partly filled.
        /// </summary>
        public void Load(String filename)
        {
            // The struct is a value type, so the field only sees this local's state at the moment
            // it is copied into it on success or on failure.
            LoadingInfo loadingInfo = new LoadingInfo();
            loadingInfo.fileInfo = new FileInfo(filename);
            loadingInfo.success = false;

            try
            {
                // The same XmlDocument is reused on each call and Load replaces its previous
                // content.
                xmlDoc.Load(filename);

                XmlNode nodeMail = xmlDoc.SelectSingleNode("Config/Mail");
                Mail.Load(nodeMail);

                XmlNode nodeCalreZo = xmlDoc.SelectSingleNode("Config/CalreZo");
                CalreZo.Load(nodeCalreZo);

                XmlNode nodeEbXML = xmlDoc.SelectSingleNode("Config/EbXML");
                EbXML.Load(nodeEbXML);

                // Reset before the check so that a second Load cannot keep the result of the
                // first.
                TargetPlatform = Target.Unknown;

                // url-acknowledgement:Il doit autant que possible contenir l'identifiant de partenaire (elratec) envoyé par le fichier CalreZo résumé sous le nom de HOTEL dans les specifications et urlChaine dans le fichier de configuration (ex.: :  http://hotel-dispo.elratec.com/HOTEL/ota), sinon à défaut il doit contenir le mot demoota (http://hotel-dispo.elratec.com/demoota/ota) ou ota  (https://ota.elratec.com/ota/HOTEL)
                if (Instance.EbXML.Url.ToLower().Contains("/demoota/") && Instance.Mail.UrlAcknowledgement.ToLower().Contains("/demoota/"))
                {
                    // Both URLs must agree, compared case-insensitively. For example, an EbXML Url
                    // containing "/demoota/" with an acknowledgement URL containing "/ota/"
                    // matches neither branch, so the target stays Unknown.
                    TargetPlatform = Target.Test;
                }
                else if (Instance.EbXML.Url.ToLower().Contains("/ota/") && Instance.Mail.UrlAcknowledgement.ToLower().Contains("/ota/"))
                {
                    // Test is checked first, and a "/demoota/" URL does not contain "/ota/", so
                    // the two cases cannot both match.
                    TargetPlatform = Target.Production;
                }

                // Set only after every section and the target detection have completed without
                // throwing.
                loadingInfo.success = true;
                this.loadingInfo = loadingInfo;
            }
            catch (Exception ex)
            {
                // Keeps only the exception text, which echoTestConfig prints under the ERROR line.
                loadingInfo.message = ex.Message;
                this.loadingInfo = loadingInfo;

                throw ex;
            }
        }

        /// <summary>
        /// Reports the configuration, each folder, the mail settings and the files waiting to be
        /// sent. A missing folder is shown as ERROR rather than thrown, except that listing files
        /// also requires the folder to send.
        /// </summary>
        public void echoTestConfig()
        {
            Console.WriteLine();

            Console.WriteLine("Test de la configuration ...");

            // When Load was never called, the file status line is skipped entirely.
            if (Instance.loadingInfo.HasValue)
            {
                LoadingInfo loadingInfo = Instance.loadingInfo.Value;
                // Only the file name is shown, not its full path.
                Console.WriteLine(String.Format("> {0}: {1}\r\n", (loadingInfo.success) ? "OK" : "ERROR", loadingInfo.fileInfo.Name));

                if (!loadingInfo.success)
                {
                    Console.WriteLine(String.Format("    -> {0}\r\n", loadingInfo.message));
                }
            }
           
            Console.WriteLine();
            Console.WriteLine("Répertoires");
            // Directory.Exists returns false rather than throwing for a null or empty path, so an
            // unset folder is shown as ERROR.
            Console.WriteLine(String.Format("> {0}: ToSendDir <{1}>", (Directory.Exists(CalreZo.ToSendDir)) ? "OK" : "ERROR", CalreZo.ToSendDir));
            Console.WriteLine(String.Format("> {0}: SentDir <{1}>", (Directory.Exists(CalreZo.SentDir)) ? "OK" : "ERROR", CalreZo.SentDir));
            Console.WriteLine(String.Format("> {0}: ResponseDir <{1}>", (Directory.Exists(CalreZo.ResponseDir)) ? "OK" : "ERROR", CalreZo.ResponseDir));
            Console.WriteLine(String.Format("> {0}: IncomingDir <{1}>", (Directory.Exists(CalreZo.IncomingDir)) ? "OK" : "ERROR", CalreZo.IncomingDir));
            Console.WriteLine(String.Format("> {0}: ErrorDir <{1}>", (Directory.Exists(CalreZo.ErrorDir)) ? "OK" : "ERROR", CalreZo.ErrorDir));
            Console.WriteLine(String.Format("> {0}: ProcessingDir <{1}>", (Directory.Exists(CalreZo.ProcessingDir)) ? "OK" : "ERROR", CalreZo.ProcessingDir));

            Console.WriteLine();
            Console.WriteLine("Email");
            Pop3Manager.Instance.EchoTestMailConfiguration();

            Console.WriteLine();
            DirectoryScanner.Instance.EchoToSendDir();
        }

        private void CreateDirectory(String path)
        {
            // Existing folders are left untouched. DirectoryInfo.Create also creates any missing
            // parent folders in the path.
            if (!Directory.Exists(path))
            {
                log.InfoFormat("Création du répertoire: {0}", path);

                Console.WriteLine(String.Format("Création du répertoire: {0}", path));

                new DirectoryInfo(path).Create();
            }
        }

        /// <summary>
        /// Creates only the folders that are missing, which makes it safe to run more than once.
        /// </summary>
        public void CreateDirectories()
        {
            // Each call is independent, so the order of these calls does not matter. A failure on
            // one folder stops the folders after it from being created.
            CreateDirectory(CalreZo.ToSendDir);
            CreateDirectory(CalreZo.SentDir);
            CreateDirectory(CalreZo.ResponseDir);
            CreateDirectory(CalreZo.IncomingDir);
            CreateDirectory(CalreZo.ErrorDir);
            CreateDirectory(CalreZo.ProcessingDir);
        }

        /// <summary>
        /// The setters are private, so only Load can change these values after the file has been
        /// read.
        /// </summary>
        public class MailSection
        {
            public String Host { get; private set; }
            public int Port { get; private set; }
            public String Folder { get; private set; }
            public String User { get; private set; }
            public String Password { get; private set; }
            public String UrlAcknowledgement { get; private set; }

            internal void Load(XmlNode node)
            {
                this.Host = XmlHelper.SelectSingleTextNode(node, "Host");
                // The port defaults to 0 when the node is missing.
                this.Port = XmlHelper.SelectSingleIntNode(node, "Port", 0);
                this.Folder = XmlHelper.SelectSingleTextNode(node, "Folder");
                this.User = XmlHelper.SelectSingleTextNode(node, "User");
                this.Password = XmlHelper.SelectSingleTextNode(node, "Password");
                // The element name contains a hyphen. This URL is used both for target detection
                // and as the address that acknowledgements are posted to.
                this.UrlAcknowledgement = XmlHelper.SelectSingleTextNode(node, "Url-acknowledgement");
            }
        }

        public class CalreZoSection
        {
            public String ToSendDir { get; private set; }
            public String SentDir { get; private set; }
            public String ResponseDir { get; private set; }
            public String IncomingDir { get; private set; }
            public String ErrorDir { get; private set; }
            public String ProcessingDir { get; private set; }

            internal void Load(XmlNode node)
            {
                // These paths are the folders that files move between during sending. They are
                // also what CreateDirectories and echoTestConfig check.
                this.ToSendDir = XmlHelper.SelectSingleTextNode(node, "ToSendDir");
                this.SentDir = XmlHelper.SelectSingleTextNode(node, "SentDir");
                this.ResponseDir = XmlHelper.SelectSingleTextNode(node, "ResponseDir");
                this.IncomingDir = XmlHelper.SelectSingleTextNode(node, "IncomingDir");
                this.ErrorDir = XmlHelper.SelectSingleTextNode(node, "ErrorDir");
                this.ProcessingDir = XmlHelper.SelectSingleTextNode(node, "ProcessingDir");
            }
        }

        public class EbXMLSection
        {
            public String FromPartyid { get; private set; }
            public String ToPartyid { get; private set; }
            public String CPAID { get; private set; }
            /// <summary>
            /// NbRetry counts total tries, not extra retries. RetryInterval is in milliseconds and
            /// becomes the pause between tries.
            /// </summary>
            public int NbRetry { get; private set; }
            public int RetryInterval { get; private set; }

            public String Elratec_Login { get; private set; }
            public String Elratec_Password { get; private set; }
            public String Url { get; private set; }

            internal void Load(XmlNode node)
            {
                this.FromPartyid = XmlHelper.SelectSingleTextNode(node, "FromPartyid");
                this.ToPartyid = XmlHelper.SelectSingleTextNode(node, "ToPartyid");
                this.CPAID = XmlHelper.SelectSingleTextNode(node, "CPAID");
                // The defaults are one try and a 1000 ms interval.
                this.NbRetry = XmlHelper.SelectSingleIntNode(node, "NbRetry", 1);
                this.RetryInterval = XmlHelper.SelectSingleIntNode(node, "RetryInterval", 1000);
                // The relative path reads the Login child of an Elratec element inside this
                // section. Login and Password are joined with a colon into the Basic authorization
                // header.
                this.Elratec_Login = XmlHelper.SelectSingleTextNode(node, "Elratec/Login");
                this.Elratec_Password = XmlHelper.SelectSingleTextNode(node, "Elratec/Password");
                // Non-acknowledgement files are posted to this URL, and it is also one of the two
                // URLs checked for the target platform.
                this.Url = XmlHelper.SelectSingleTextNode(node, "Url");
            }
        }
    }
}
