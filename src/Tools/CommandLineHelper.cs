/*
 * Turns the first command-line argument into a launch mode, keeping a file name for the switches
 * that take one, and prints the product name, version and usage text. All parsing happens in the
 * constructor, so LaunchMode, fica and error are read afterwards; echoProductName also writes its
 * line to the log.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace QuataDor.Tools
{
    class CommandLineHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CommandLineHelper));

        public CommandLineLaunchMode LaunchMode { get; private set; }
        public string error { get; private set; }
        public string fica { get; private set; }
        
        public CommandLineHelper(string[] args)
        {
            // None remains when args is empty, the switch is unknown, or a file-taking switch
            // lacks its file; only that last case also sets error.
            LaunchMode = CommandLineLaunchMode.None;
            if (args.Length > 0)
            {
                // Matching ignores case, so "-TEST" selects Test; later arguments are read only as
                // the file name for -send and -maildebug.
                switch (args[0].ToLower())
                {
                    case "-test":
                        LaunchMode = CommandLineLaunchMode.Test;
                        break;
                    case "-directories":
                        LaunchMode = CommandLineLaunchMode.Directories;
                        break;
                    case "-send":
                        // For example "-send a.txt" gives Send with fica "a.txt", while "-send"
                        // alone keeps None and sets error.
                        if (args.Length >= 2)
                        {
                            LaunchMode = CommandLineLaunchMode.Send;
                            fica = args[1];
                        }
                        else
                        {
                            error = "Fichier a envoyer non spécifié !";
                        }
                        break;
                    case "-sendall":
                        LaunchMode = CommandLineLaunchMode.SendAll;
                        break;
                    case "-mail":
                        LaunchMode = CommandLineLaunchMode.Mail;
                        break;
                    case "-mailtest":
                        LaunchMode = CommandLineLaunchMode.MailTest;
                        break;
                    case "-maildebug":
                        if (args.Length >= 2)
                        {
                            LaunchMode = CommandLineLaunchMode.MailDebug;
                            fica = args[1];
                        }
                        else
                        {
                            error = "Fichier a envoyer non spécifié !";
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        public void echoProductName()
        {
           
            // The version is the file version resource of the executing assembly's file on disk.
            string VersionName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            object[] attr = Assembly.GetCallingAssembly().GetCustomAttributes(
                typeof(AssemblyProductAttribute), false);

            // The product name comes from the calling assembly instead; without the attribute it
            // is empty, so the printed line starts with a space.
            string productName = (attr.Length == 0) ? "" :
                ((AssemblyProductAttribute)attr[0]).Product;
            string NomComplet = String.Format("{0} {1}", productName, VersionName);
            Console.WriteLine(NomComplet);
            log.Info(NomComplet);
        }
        /// <summary>
        /// Writes to the console only, unlike echoProductName, which also logs.
        /// </summary>
        public void echoUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Usage:\n");
            Console.WriteLine("    -test        Test de la configuration");
            Console.WriteLine("    -directories Création des répertoires");
            Console.WriteLine("    -send fica   Envoi du fichier <fica>");
            Console.WriteLine("    -sendall     Envoi des fichiers");
            Console.WriteLine("    -mail        Réception des mails");
            Console.WriteLine();
        }
    }
}
