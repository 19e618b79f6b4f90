/*
 * Checks the XML files waiting in the to-send folder and moves files between the to-send,
 * processing, sent and error folders. FetchFilesToSend maps each file with a non-empty root
 * element local name to that name. In write mode it moves the files it cannot read to the error
 * folder. Each move first requires the target folder to exist. It then takes a name from
 * UniqueFileName, so a name already used in the target folder gets a numbered suffix instead. The
 * single instance holds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QuataDor
{
    /// <summary>
    /// Lists and moves files between the configured folders. The folder paths are read from
    /// CalreZoConfig on every call, so the configuration must be loaded first.
    /// </summary>
    class DirectoryScanner
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DirectoryScanner));
        private static readonly DirectoryScanner instance = new DirectoryScanner();

        /// <summary>
        /// An explicit static constructor keeps the type from being marked beforefieldinit. The
        /// instance is therefore created on first use of the class rather than at a time the
        /// runtime chooses.
        /// </summary>
        static DirectoryScanner() { }

        private DirectoryScanner() { }

        public static DirectoryScanner Instance
        {
            get { return instance; }
        }

        public void EchoToSendDir()
        {
            // A missing to-send folder prints nothing at all, whereas FetchFilesToSend would throw
            // for it.
            if (Directory.Exists(CalreZoConfig.Instance.CalreZo.ToSendDir))
            {
                Console.WriteLine("Fichiers à envoyer");
            
                // Passing true lists invalid files without moving them, so this display leaves the
                // folders unchanged.
                Dictionary<FileInfo, String> files = FetchFilesToSend(true);

                if (files.Count == 0)
                {
                    Console.WriteLine("> aucun");
                }

                foreach (var file in files)
                {
                    Console.WriteLine("> {0}: {1}", file.Key.Name, file.Value);
                }
            }
        }

        public Dictionary<FileInfo, String> FetchFilesToSend(bool readOnly)
        {
            // Throws when the folder is missing, before any file is read.
            CheckDirectory(CalreZoConfig.Instance.CalreZo.ToSendDir);

            Dictionary<FileInfo, String> filesToSend = new Dictionary<FileInfo, string>();

            DirectoryInfo di = new DirectoryInfo(CalreZoConfig.Instance.CalreZo.ToSendDir);

            // Every file in the folder is tried, whatever its extension. Subfolders are not
            // searched.
            foreach (FileInfo fi in di.GetFiles())
            {
                try
                {
                    XmlDocument xmlDocument = XmlHelper.LoadFileToXmlDocument(fi);

                    String ns = XmlHelper.RootElementLocalName(xmlDocument);

                    // An empty root name counts as invalid and takes the same catch path as a file
                    // that fails to load.
                    if (ns == String.Empty)
                    {
                        throw new Exception("Fichier vide");
                    }

                    filesToSend.Add(fi, ns);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("> {0}: Invalide", fi.Name);

                    log.ErrorFormat("{0} invalide: {1}", fi.Name, ex.Message);

                    // Invalid files are moved out only when readOnly is false, so a later scan no
                    // longer reports them. The returned map holds only the valid files, keyed by
                    // their FileInfo in the to-send folder.
                    if (!readOnly)
                    {
                        MoveFileToErrorFolder(fi);
                    }
                }
            }

            return filesToSend;
        }

        public FileInfo MoveFileToErrorFolder(FileInfo fi)
        {
            CheckDirectory(CalreZoConfig.Instance.CalreZo.ErrorDir);

            // The file keeps its name in the error folder unless that name is taken, in which case
            // UniqueFileName adds a numbered suffix.
            String destFilename = Path.Combine(CalreZoConfig.Instance.CalreZo.ErrorDir, fi.Name);

            FileInfo destFileInfo = new FileInfo(UniqueFileName(destFilename));
            
            log.DebugFormat("Déplacement du fichier <{0}> vers <{1}>", fi.FullName, destFileInfo.FullName);

            // File.Move throws if the source is gone or if the target name appeared after the
            // check. That exception reaches the caller.
            File.Move(fi.FullName, destFileInfo.FullName);

            return destFileInfo;
        }

        public FileInfo MoveFileToProcessingFolder(FileInfo fi)
        {
            CheckDirectory(CalreZoConfig.Instance.CalreZo.ProcessingDir);

            String destFilename = Path.Combine(CalreZoConfig.Instance.CalreZo.ProcessingDir, fi.Name);

            FileInfo destFileInfo = new FileInfo(UniqueFileName(destFilename));

            log.DebugFormat("Déplacement du fichier <{0}> vers <{1}>", fi.FullName, destFileInfo.FullName);
            
            File.Move(fi.FullName, destFileInfo.FullName);

            return destFileInfo;
        }

        public FileInfo MoveFileToSentFolder(FileInfo fi)
        {
            CheckDirectory(CalreZoConfig.Instance.CalreZo.SentDir);

            String destFilename = Path.Combine(CalreZoConfig.Instance.CalreZo.SentDir, fi.Name);

            FileInfo destFileInfo = new FileInfo(UniqueFileName(destFilename));

            log.DebugFormat("Déplacement du fichier <{0}> vers <{1}>", fi.FullName, destFileInfo.FullName);

            File.Move(fi.FullName, destFileInfo.FullName);

            return destFileInfo;
        }

        /// <summary>
        /// Throws a plain Exception naming the path rather than returning a flag, so callers use it
        /// as a guard before touching the folder.
        /// </summary>
        public void CheckDirectory(String directoryName)
        {
            if (!Directory.Exists(directoryName))
            {
                throw new Exception(String.Format("Répertoire non trouvé <{0}>", directoryName));
            }
        }

        /// <summary>
        /// Returns filename unchanged when no file has that name. Otherwise it tries name-NN.ext
        /// with NN counting up from 00, padded to two digits, in the same folder. For example, if
        /// report.xml and report-00.xml both exist, the result is report-01.xml. From 100 upwards
        /// the number has three digits. The first free name ends the search.
        /// </summary>
        public String UniqueFileName(String filename)
        {
            String uniqueFilename  = filename;

            if (File.Exists(filename))
            {
                FileInfo fi = new FileInfo(filename);
                int num = 0;
                bool unique = true;

                // unique stays true while the search runs and becomes false once a free name is
                // found, which ends the loop.
                while (unique)
                {
                    String newFilename = String.Format("{0}-{1}{2}", fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length), num.ToString("D2"), fi.Extension);

                    String testFilename = Path.Combine(fi.Directory.FullName, newFilename);

                    if (File.Exists(testFilename))
                    {
                        ++num;
                    }
                    else
                    {
                        unique = false;
                        uniqueFilename = testFilename;
                    }
                }
            }

            return uniqueFilename;
        }
    }
}
