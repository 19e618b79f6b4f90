/*
 * Sets up process-wide state before any other work: it limits outgoing TLS versions, installs a
 * server certificate check, and loads log4net settings from a file. The static configured flag
 * makes later calls to Initialize do nothing, so the certificate callback is added only once.
 * Program.Main calls Initialize first, so loggers are configured before they write.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Reflection;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace QuataDor
{
    public class MainEnv
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MainEnv));
        private static bool configured { get; set; } = false;

        static MainEnv()
        {
            AppDomain.CurrentDomain.AssemblyLoad += CurrentAssemblyLoadEventHandler;
        }
        public static void Initialize()
        {
            if (!configured)
            {
                // Connexion CALREZO : TLS 1.0 à 1.2, sans SSL 3
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Accepts a server certificate only when the chain and name checks reported no
                // errors.
                ServicePointManager.ServerCertificateValidationCallback += delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                // Looked up in the current working directory, not the executable's folder, so
                // launching from another directory misses it.
                FileInfo configFile = new FileInfo(Directory.GetCurrentDirectory() + @"\calrezo4net.config");
                if (!configFile.Exists)
                {
                    Console.WriteLine(String.Format("Configuration introuvable ! {0}", "calrezo4net.config"));
                }
                else
                {
                    log4net.Config.XmlConfigurator.Configure(configFile);
                }
                log.Info("Assembly loaded: " + Assembly.GetExecutingAssembly().FullName);
                configured = true;
            }
        }
        private static void CurrentAssemblyLoadEventHandler(Object sender, AssemblyLoadEventArgs args)
        {
            return; // No loading event logging 
        }
    }
}
