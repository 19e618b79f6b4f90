using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using log4net;
using System.Collections.Generic;

namespace QuataDor {
	class Program {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        const Int32 ATTACH_PARENT_PROCESS = -1;

        #region Dlls

        [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        static extern bool FreeConsole();

        #endregion

        private static bool ReadConfiguration() {
            bool success = false;

            string executableFile = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
            string confFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "calrezo-config.xml");
            if (File.Exists(confFileName)) {
                Console.WriteLine("Configuration: {0}", Path.GetFileName(confFileName));
                log.DebugFormat("Configuration: {0}", Path.GetFileName(confFileName));
                try {
                    CalreZoConfig.Instance.Load(confFileName);
                    success = true;
                }
                catch (Exception e) {
                    log.ErrorFormat("Fichier de configuration Xml invalide: {0}", e.Message);
                    Console.WriteLine("Fichier de configuration Xml invalide: {0}", e.Message);
                }
            }
            else {
                Console.WriteLine("ERREUR: Configuration: {0} non trouvée !", Path.GetFileName(confFileName));
                log.ErrorFormat("Configuration: {0} non trouvée !", Path.GetFileName(confFileName));
            }

            Console.WriteLine("Target={0}", ExtensionsTarget.GetValue(CalreZoConfig.Instance.TargetPlatform));
            log.InfoFormat("Target={0}", ExtensionsTarget.GetValue(CalreZoConfig.Instance.TargetPlatform));

            return success;
        }

		[STAThread]
		static void Main(string[] args) {

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Do you want to attach a console ???
            bool isConsole = AttachConsole(ATTACH_PARENT_PROCESS);

            // initialize log4net
            log4net.Config.XmlConfigurator.Configure(new FileInfo(System.IO.Directory.GetCurrentDirectory() + "\\calrezo4net.config"));

            log.Info("Démarrage de l'application.");
            log.Info(string.Format("args: {0}", string.Join(" ", args)));

            // read command line
            CommandLineHelper h = new CommandLineHelper(args);
            h.echoProductName();

            switch (h.LaunchMode) {
                case CommandLineLaunchMode.None:
                    h.echoUsage();
                    ReadConfiguration();
                    if (!isConsole) {
                        FreeConsole();
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm());
                    }
                    break;
                case CommandLineLaunchMode.Test:
                    if (ReadConfiguration()) {
                        CalreZoConfig.Instance.echoTestConfig();
                    }
                    break;
                case CommandLineLaunchMode.Directories:
                    if (ReadConfiguration()) {
                        CalreZoConfig.Instance.CreateDirectories();
                    }
                    break;
                case CommandLineLaunchMode.Mail:
                    if (ReadConfiguration()) {
                        Pop3Manager.Instance.FetchAll();
                    }
                    break;
                case CommandLineLaunchMode.Send: {
                        if (ReadConfiguration()) {
                            try {
                                HttpTransportLayer htl = new HttpTransportLayer(Path.Combine(CalreZoConfig.Instance.CalreZo.ToSendDir, h.fica));
                                htl.Execute();
                            }
                            catch (Exception e) {
                                Console.WriteLine("ERREUR: {0}", e.Message);
                            }
                        }
                        break;
                    }
                case CommandLineLaunchMode.SendAll: {
                        if (ReadConfiguration()) {
                            Dictionary<FileInfo, string> files = DirectoryScanner.Instance.FetchFilesToSend(false);
                            foreach (KeyValuePair<FileInfo, string> fica in files) {
                                try {
                                    HttpTransportLayer htl = new HttpTransportLayer(fica.Key.FullName);
                                    htl.Execute();
                                }
                                catch (Exception e) {
                                    Console.WriteLine("ERREUR: {0}", e.Message);
                                }
                            }
                        }
                        break;
                    }
                default:
                    Console.WriteLine("Non implémenté !");
                    break;
            }

			if (isConsole) {
				SendKeys.SendWait("{ENTER}");
			}
        }
    }
}
