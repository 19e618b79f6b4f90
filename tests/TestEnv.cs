/*
 * Gives each test an isolated setting and the helpers the tests share. The constructor writes a
 * config whose six folders lie under a fresh temporary root and whose URLs point at a local
 * HttpListener, then loads it into the process-wide CalreZoConfig; each new TestEnv therefore
 * replaces the previous test's settings. Platform serves requests on a background thread and
 * records them until Dispose closes it, after which the root is deleted. The static helpers
 * capture console output, find a free port, and fill or read the Maildir of the POP3 server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuataDor.Config;
using Xunit;

// CalreZoConfig is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuataDor.Tests
{
    /// <summary>
    /// A temporary folder holding a calrezo-config.xml, loaded as the program loads it, whose URLs
    /// point at a platform that records what is posted to it. The mailbox is the one that
    /// stubs/start serves with dovecot.
    /// </summary>
    class TestEnv : IDisposable
    {
        /// <summary>
        /// Avail uses the 2006 namespace. OTA2001 is the namespace the reservation tests use for
        /// the 2001 version.
        /// </summary>
        public const string Avail = "<OTA_HotelAvailNotifRQ xmlns=\"http://www.opentravel.org/OTA/2006/01\" EchoToken=\"A1\"/>";
        public const string OTA2001 = "http://www.opentravel.org/OTA";

        /// <summary>
        /// Guid format "N" gives 32 hex digits with no hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "calrezo-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// As a field initializer, the Platform exists before the constructor body runs, so its Url
        /// can go into the config.
        /// </summary>
        public readonly Platform Platform = new Platform();

        /// <summary>
        /// By default nothing is retried (nbRetry 1). Null URLs fall back to the platform's demoota
        /// paths, which target detection reports as Test.
        /// </summary>
        public TestEnv(bool createDirectories = true, int nbRetry = 1, string url = null, string ackUrl = null)
        {
            Directory.CreateDirectory(Root);
            // {0} is the ack URL, {1} the six folder elements, {2} NbRetry and {3} the OTA URL.
            // For example, "Sent" becomes <SentDir>Root/sent</SentDir>, with a lower-case folder
            // name.
            string config = string.Format(
                "<Config><Mail><Host>localhost</Host><Port>10995</Port><User>calrezo</User><Password>calrezo-pop3</Password>" +
                "<Url-acknowledgement>{0}</Url-acknowledgement></Mail><CalreZo>{1}</CalreZo>" +
                "<EbXML><FromPartyid>HOTEL</FromPartyid><CPAID>12345</CPAID><NbRetry>{2}</NbRetry><RetryInterval>10</RetryInterval>" +
                "<Elratec><Login>hotel</Login><Password>secret</Password></Elratec><Url>{3}</Url></EbXML></Config>",
                ackUrl ?? Platform.Url + "demoota/ack",
                string.Concat(new[] { "ToSend", "Sent", "Response", "Incoming", "Error", "Processing" }
                    .Select(d => string.Format("<{0}Dir>{1}</{0}Dir>", d, Path.Combine(Root, d.ToLower())))),
                nbRetry,
                url ?? Platform.Url + "demoota/ota");
            File.WriteAllText(Path.Combine(Root, "calrezo-config.xml"), config);
            // The config is loaded from the file, as the program loads it, replacing whatever the
            // shared instance held.
            CalreZoConfig.Instance.Load(Path.Combine(Root, "calrezo-config.xml"));
            if (createDirectories)
            {
                CalreZoConfig.Instance.CreateDirectories();
            }
        }

        public string Write(string folder, string name, string xml)
        {
            string path = Path.Combine(Root, folder, name);
            // The folder is created here, so files can be written even without createDirectories,
            // and into folders the config does not name, such as "elsewhere".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
            return path;
        }

        public string[] Files(string folder)
        {
            // Names are sorted so tests can compare them with fixed arrays.
            return Directory.GetFiles(Path.Combine(Root, folder)).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        public string Read(string folder, string name)
        {
            return File.ReadAllText(Path.Combine(Root, folder, name));
        }

        public void Dispose()
        {
            // The listener is closed first, then the whole root is deleted recursively.
            Platform.Dispose();
            Directory.Delete(Root, true);
        }

        public static string Capture(Action action)
        {
            StringWriter writer = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored even when the action throws, for example inside
                // Assert.Throws. In that case the captured text is not returned.
                Console.SetOut(console);
            }
            return writer.ToString();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a port. The listener is stopped at once, so the port is
            // free but not reserved.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// CALREZO_RUN overrides the default run folder. The mailbox is the calrezo user's Maildir
        /// below it.
        /// </summary>
        static readonly string Maildir = Path.Combine(
            Environment.GetEnvironmentVariable("CALREZO_RUN") ?? "/tmp/calrezo-run", "mail", "calrezo", "Maildir");

        /// <summary>
        /// Empties the mailbox and delivers the messages into its new/ folder.
        /// </summary>
        public static void Mailbox(params string[] messages)
        {
            // Both new and cur are emptied so messages left by an earlier test are not counted.
            foreach (string file in MailboxFiles())
            {
                File.Delete(file);
            }
            foreach (string message in messages)
            {
                // Each message gets a fresh Guid as its file name in new/, with its line endings
                // turned into CRLF.
                File.WriteAllText(Path.Combine(Maildir, "new", Guid.NewGuid().ToString("N")), message.Replace("\n", "\r\n"));
            }
        }

        public static string[] MailboxFiles()
        {
            // Only new and cur are listed; these are the folders the deletion and count checks
            // rely on.
            return new[] { "new", "cur" }.SelectMany(d => Directory.GetFiles(Path.Combine(Maildir, d))).ToArray();
        }

        /// <summary>
        /// A notification as the platform mails it: metadata lines, then the XML attachment.
        /// </summary>
        public static string Mail(string meta, string xml)
        {
            // A multipart body with boundary "b": a text/plain part holding the metadata lines,
            // then a text/xml attachment named r.xml. Each blank line separates a part's headers
            // from its body.
            return "From: platform@localhost\nSubject: resa\nMIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=b\n\n" +
                "--b\nContent-Type: text/plain\n\n" + meta + "\n--b\nContent-Type: text/xml; name=r.xml\n" +
                "Content-Disposition: attachment; filename=r.xml\n\n" + xml + "\n--b--\n";
        }
    }

    class Request
    {
        public string Path;
        public WebHeaderCollection Headers = new WebHeaderCollection();
        public string Body;
    }

    /// <summary>
    /// Answers each POST with Reply(body) and keeps the requests.
    /// </summary>
    class Platform : IDisposable
    {
        /// <summary>
        /// The trailing slash is required for an HttpListener prefix. The port comes from FreePort.
        /// </summary>
        public readonly string Url = string.Format("http://localhost:{0}/", TestEnv.FreePort());
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// Tests replace Reply to script error or non-XML answers. It is called on the serving
        /// thread with the received body.
        /// </summary>
        public Func<string, string> Reply = body => "<Reply_RS><Success/></Reply_RS>";
        readonly HttpListener listener = new HttpListener();

        public Platform()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once the listener is closed, which ends the loop.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Request request = new Request { Path = context.Request.Url.AbsolutePath };
                // Headers are copied, since the context belongs to this request only.
                request.Headers.Add(context.Request.Headers);
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    request.Body = reader.ReadToEnd();
                }
                // Requests are added under a lock on the list itself.
                lock (Requests)
                {
                    Requests.Add(request);
                }
                // The reply is written as UTF-8 bytes, and no content type is set.
                byte[] reply = Encoding.UTF8.GetBytes(Reply(request.Body));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, so Serve returns.
            listener.Close();
        }
    }
}
