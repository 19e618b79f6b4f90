/*
 * Entry point of a Windows tool that either opens the main form or runs one job chosen by the
 * command-line launch mode and then exits. Every path first initializes MainEnv, then tries to
 * attach to the parent console. It then loads the XML configuration into the CalreZoConfig
 * singleton, and each job mode is skipped when that load fails. The jobs hand files to
 * HttpTransportLayer for sending or delegate mail work to Pop3Manager.
 */
using QuataDor.Config;
using QuataDor.Service;
using QuataDor.Tools;
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace QuataDor
{
    class Program
    {
        // You must call AttachConsole(ATTACH_PARENT_PROCESS) to attach the console
        private const int ATTACH_PARENT_PROCESS = -1;
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);
        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        // **********************************************
        static bool ReadConfiguration()
        {
            // Stays false unless the file exists and Load returns without throwing. A missing or
            // invalid file is only logged, never thrown to the caller.
            bool result = false;
            // Lecture de la configuration XML
            String xmlConfigFile = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "calrezo-config.xml");
            // Read from the executable's own folder, unlike the log4net file in MainEnv, which is
            // read from the working directory.
            if (File.Exists(xmlConfigFile))
            {
                log.InfoFormat("Configuration: {0}", Path.GetFileName(xmlConfigFile));
                try
                {
                    CalreZoConfig.Instance.Load(xmlConfigFile);
                    result = true;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Fichier de configuration Xml invalide: {0}", ex.Message);
                }
            }
            else
            {
                log.ErrorFormat("Configuration: {0} non trouvée !", Path.GetFileName(xmlConfigFile));
            }
            // Also runs after a failed load, so the target logged then is whatever the singleton
            // already held, possibly the fallback text from GetValue.
            log.InfoFormat("Target={0}", CalreZoConfig.Instance.TargetPlatform.GetValue());
            return result;

        }
        // ==============================================
        [STAThread]
        static void Main(string[] args)
        {
            // Must come first because it configures log4net, which the start-up messages below
            // write through.
            MainEnv.Initialize();
            // Console Attach
            bool consoleAttached = AttachConsole(ATTACH_PARENT_PROCESS);
            // consoleAttached is false when there was no parent console to join. That decides
            // below whether the form opens and whether Enter is sent at the end.
            log.Info("Démarrage de l'application.");
            log.InfoFormat("args: {0}", String.Join(" ", args));

            CommandLineHelper clArgs = new CommandLineHelper(args);
            clArgs.echoProductName();

            switch (clArgs.LaunchMode)
            {
                case CommandLineLaunchMode.None:
                    clArgs.echoUsage();
                    ReadConfiguration();
                    // With no mode, the configuration result is ignored. Started from a console,
                    // the program only prints usage, and the form opens only when no console was
                    // attached.
                    if (!consoleAttached)
                    {
                        FreeConsole();
                        System.Windows.Forms.Application.EnableVisualStyles();
                        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                        System.Windows.Forms.Application.Run(new MainForm());
                    }
                    break;
                case CommandLineLaunchMode.Test: // Affichage de la configuration
                    if (ReadConfiguration())
                    {
                        CalreZoConfig.Instance.echoTestConfig();
                    }
                    break;
                case CommandLineLaunchMode.Directories: // Création des dossiers
                    if (ReadConfiguration())
                    {
                        CalreZoConfig.Instance.CreateDirectories();
                    }
                    break;
                case CommandLineLaunchMode.MailTest: // Mail Test
                    if (ReadConfiguration())
                    {
                        Pop3Manager.Instance.EchoTestMailConfiguration();
                    }
                    break;
                case CommandLineLaunchMode.MailDebug: // Debug d'un mail possédant une erreur
                    if (ReadConfiguration())
                    {
                        // Here fica is resolved against the current directory, whereas Send below
                        // resolves it against ToSendDir.
                        FileInfo fileInfo = new FileInfo(clArgs.fica);
                        try
                        {
                            HttpTransportLayer httpTransportService =
                                new HttpTransportLayer(fileInfo.FullName);
                            httpTransportService.Execute();
                        }
                        catch (Exception e)
                        {
                            log.Error(e.Message, e);
                        }
                    }
                    break;
                case CommandLineLaunchMode.Mail: // Mail
                    if (ReadConfiguration())
                    {
                        Pop3Manager.Instance.FetchAll();
                    }
                    break;
                case CommandLineLaunchMode.Send: // Envoi Fichier
                    if (ReadConfiguration())
                    {
                        try
                        {
                            // Path.Combine returns fica unchanged when it is an absolute path, so
                            // ToSendDir applies only to relative names.
                            HttpTransportLayer httpTransportService =
                                new HttpTransportLayer(
                                    Path.Combine(
                                        CalreZoConfig.Instance.CalreZo.ToSendDir,
                                        clArgs.fica)
                                    );
                            httpTransportService.Execute();
                        }
                        catch (Exception e)
                        {
                            log.Error(e.Message, e);
                        }
                    }
                    break;
                case CommandLineLaunchMode.SendAll: // Envoi des fichiers qui n'on pas été envoyé résiduel
                    if (ReadConfiguration())
                    {
                        // Each file has its own try block, so a failed send is printed to the
                        // console and the loop moves on to the next file.
                        foreach (var fileItem in DirectoryScanner.Instance.FetchFilesToSend(false))
                        {
                            try
                            {
                                HttpTransportLayer httpTransportService = new HttpTransportLayer(fileItem.Key.FullName);
                                httpTransportService.Execute();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("ERREUR: {0}", e.Message);
                            }
                        }
                    }
                    break;
                default:
                    Console.WriteLine("Non implémenté !");
                    break;
            }
            // Sends an Enter keystroke once the console output is done, so the parent console
            // shows its prompt on a fresh line again.
            if (consoleAttached)
            {
                System.Windows.Forms.SendKeys.SendWait("{ENTER}");
            }


        }
    }
}
