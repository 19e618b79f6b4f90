/*
 * Turns the command-line arguments into a launch mode, and prints the product banner and the usage
 * text to the console. Only args[0] chooses the mode, and only the send mode reads a second
 * argument, the file name.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace QuataDor
{
    class CommandLineHelper
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CommandLineHelper));

        public CommandLineLaunchMode LaunchMode { get; private set; }
        public string error { get; private set; }
        public string fica { get; private set; }

        public CommandLineHelper (string[] args)
	    {
            // None stays the mode both for an empty array and for a first argument that matches no
            // case, and error stays null in both.
            LaunchMode = CommandLineLaunchMode.None;

            if (args.Length == 0)
            {
                return;
            }

            // ToLower makes the option match case-insensitive, so "-SEND" and "-send" choose the
            // same mode.
            switch (args[0].ToLower())
            {
                case "-test":
                    LaunchMode = CommandLineLaunchMode.Test;
                    break;

                case "-directories":
                    LaunchMode = CommandLineLaunchMode.Directories;
                    break;

                case "-send":
                    // With a bare "-send", the mode stays None and error is set instead. Arguments
                    // after args[1] are ignored.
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
            }
        }

        public void echoProductName()
        {
            // The version comes from the executing assembly's file version resource. The product
            // name comes from the calling assembly's AssemblyProductAttribute. If that attribute
            // is absent, the product is empty and the message starts with a space.
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            object[] atts = Assembly.GetCallingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            string product = (atts.Length == 0) ? "" : ((AssemblyProductAttribute)atts[0]).Product;
            string message = string.Format("{0} {1}", product, version);

            Console.WriteLine(message);
            log.Info(message);
        }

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
