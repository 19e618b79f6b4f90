/*
 * Lists, validates and moves the files in the directories named in CalreZoConfig, through one
 * shared instance. FetchFilesToSend loads every file in ToSendDir as XML and maps each one to its
 * root element's local name. A file that fails is logged and, unless readOnly is set, moved to
 * ErrorDir. The move methods send a file to ErrorDir, ProcessingDir or SentDir under a name made
 * unique first. Each directory must already exist, because CheckDirectory throws rather than
 * creating it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net;

namespace QuataDor.Tools
{
    internal class DirectoryScanner
    {
        // Logging 

        private static readonly log4net.ILog log =
                    log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built once, when the class is first used; the empty static constructor keeps the runtime
        /// from running this initializer any earlier.
        /// </summary>
        private static readonly DirectoryScanner instance = new DirectoryScanner();
        static DirectoryScanner()
        {
        }

        /// <summary>
        /// Private, so Instance is the only way to reach the scanner.
        /// </summary>
        private DirectoryScanner()
        {
        }

        public static DirectoryScanner Instance
        {
            get { return instance; }
        }

        public void EchoToSendDir()
        {
            // When ToSendDir is missing, nothing is printed at all, whereas FetchFilesToSend would
            // throw.
            if (Directory.Exists(Config.CalreZoConfig.Instance.CalreZo.ToSendDir))
            {
                Console.WriteLine(@"Fichiers à envoyer");
                // readOnly is true so that listing never moves an invalid file; the fetch itself
                // prints the invalid ones, not this loop.
                Dictionary<FileInfo, string> files = FetchFilesToSend(true);
                if (files.Count == 0)
                {
                    Console.WriteLine(@"> aucun");
                }

                foreach (KeyValuePair<FileInfo, string> file in files)
                {

                    Console.WriteLine(@"> {0}: {1}", file.Key.Name, file.Value);
                }
            }
        }

        public Dictionary<FileInfo, string> FetchFilesToSend(bool readOnly)
        {
            CheckDirectory(Config.CalreZoConfig.Instance.CalreZo.ToSendDir);
            Dictionary<FileInfo, string> filesToSend = new Dictionary<FileInfo, string>();

            DirectoryInfo di = new DirectoryInfo(Config.CalreZoConfig.Instance.CalreZo.ToSendDir);
            // Only top-level files, of any extension; subdirectories are not scanned.
            foreach (FileInfo fi in di.GetFiles())
            {
                try
                {

                    XmlDocument doc = XmlHelper.LoadFileToXmlDocument(fi);
                    string documentType = XmlHelper.RootElementLocalName(doc); // Local name of the xml root element to distinguish DESADV and CONTRL documents
                    // A document with no root element gets an empty name and is handled like a
                    // parse failure in the catch below.
                    if (documentType == string.Empty)
                    {
                        throw new Exception(@"Fichier vide");
                    }

                    filesToSend.Add(fi, documentType);
                }
                catch (Exception exception)
                {
                    // Any failure in loading or classifying lands here, and the file is left out
                    // of the result. An exception from the move itself is not caught and ends the
                    // whole scan.
                    Console.WriteLine(@"> {0}: Invalide", fi.Name);
                    log.ErrorFormat(@"{0} invalide: {1}", fi.Name, exception.Message);
                    if (!readOnly)
                    {
                        MoveFileToErrorFolder(fi);
                    }
                }
            }
            return filesToSend;
        }

        /// <summary>
        /// All three moves follow the same steps: check the target directory, pick a free name
        /// there so that no existing file is overwritten, move, then return the new location for
        /// the caller to keep using.
        /// </summary>
        public FileInfo MoveFileToErrorFolder(FileInfo fi)
        {
            CheckDirectory(Config.CalreZoConfig.Instance.CalreZo.ErrorDir);
            string errorFile = Path.Combine(Config.CalreZoConfig.Instance.CalreZo.ErrorDir, fi.Name);
            FileInfo newFile = new FileInfo(UniqueFileName(errorFile));
            log.DebugFormat(@"Déplacement du fichier <{0}> vers <{1}>", fi.FullName, newFile.FullName);
            File.Move(fi.FullName, newFile.FullName);
            return newFile;
        }

        public FileInfo MoveFileToProcessingFolder(FileInfo fi)
        {
            CheckDirectory(Config.CalreZoConfig.Instance.CalreZo.ProcessingDir);
            string processingFile = Path.Combine(Config.CalreZoConfig.Instance.CalreZo.ProcessingDir, fi.Name);
            FileInfo newFile = new FileInfo(UniqueFileName(processingFile));
            log.DebugFormat(@"Déplacement du fichier <{0}> vers <{1}>", fi.FullName, newFile.FullName);
            File.Move(fi.FullName, newFile.FullName);
            return newFile;
        }

        public FileInfo MoveFileToSentFolder(FileInfo fi)
        {
            CheckDirectory(Config.CalreZoConfig.Instance.CalreZo.SentDir);
            string sentFile = Path.Combine(Config.CalreZoConfig.Instance.CalreZo.SentDir, fi.Name);
            FileInfo newFile = new FileInfo(UniqueFileName(sentFile));
            log.DebugFormat(@"Déplacement du fichier <{0}> vers <{1}>", fi.FullName, newFile.FullName);
            File.Move(fi.FullName, newFile.FullName);
            return newFile;
        }

        /// <summary>
        /// Only checks; a missing directory throws a plain Exception and is never created.
        /// </summary>
        public void CheckDirectory(string directoryName)
        {
            if (!Directory.Exists(directoryName))
            {
                throw new Exception(string.Format(@"Répertoire non trouvé <{0}>", directoryName));
            }
        }

        /// <summary>
        /// Ensures a unique file name by adding an incremental number
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string UniqueFileName(string filename)
        {
            // Example: if a.xml exists, a-00.xml, a-01.xml and so on are tried, and the first free
            // one is returned; a name that is already free is returned unchanged.
            string result = filename;
            if (File.Exists(filename))
            {
                // the file already exists: add -00, -01... before the extension
                FileInfo fi = new FileInfo(filename);
                int counter = 0;
                bool found = true;
                while (found)
                {
                    // The base name is Name minus Extension, so a file with no extension just gets
                    // the suffix; D2 pads to two digits and widens past 99.
                    string newFileName = string.Format(@"{0}-{1}{2}", fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length), counter.ToString("D2"), fi.Extension);
                    string newFilePath = Path.Combine(fi.Directory.FullName, newFileName);
                    if (File.Exists(newFilePath))
                    {
                        counter++;
                    }
                    else
                    {
                        result = newFilePath;
                        found = false;
                    }
                }
            }

            return result;
        }
    }
}
