/*
 * xUnit tests that run each launch mode through the same calls Program.Main makes, plus the
 * command-line switch parsing. Each test first builds a TestEnv, which loads a temporary
 * calrezo-config.xml into the shared CalreZoConfig, so the job calls must come after it. The test
 * then writes input files or mail, runs the job, and checks three things: which folders the files
 * end up in, the captured console text, and the requests the local Platform recorded. The mail
 * tests read and write the Maildir that the POP3 server serves, so they need that server running.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QuataDor.Config;
using QuataDor.Service;
using QuataDor.Tools;
using Xunit;

namespace QuataDor.Tests
{
    /// <summary>
    /// One test a job, each making the calls that Program.Main makes for its mode.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Metadata lines for the plain-text part of a mail. The mail test expects MID-7 and CID-7
        /// to come back as XML attributes and MID-7 as the RefMessageId header.
        /// </summary>
        const string Meta = "MessageId=MID-7\nAction=OTA_HotelResNotifRQ\nConversationId=CID-7\n";
        /// <summary>
        /// A reservation in the OTA 2001 namespace. Its EchoToken E7 names the extracted file
        /// E7-OTA_HotelResNotifRQ-00.xml, and its reservation id R7 names the acknowledgement
        /// R7.xml kept in sent.
        /// </summary>
        const string ResNotif = "<OTA_HotelResNotifRQ xmlns=\"" + TestEnv.OTA2001 + "\" EchoToken=\"E7\"><UniqueID Type=\"RESERVATION\" ID=\"R7\"/></OTA_HotelResNotifRQ>";

        [Fact]
        public void Test_reports_folders_mail_server_and_files_to_send()
        {
            // No folders are created beforehand, so only tosend exists (env.Write makes it). That
            // is why ToSendDir is reported OK and SentDir ERROR.
            using (TestEnv env = new TestEnv(createDirectories: false))
            {
                env.Write("tosend", "a.xml", TestEnv.Avail);
                env.Write("tosend", "b.xml", "<OTA_HotelRateAmountNotifRQ/>");
                env.Write("tosend", "bad.xml", "not xml");

                string output = TestEnv.Capture(() => CalreZoConfig.Instance.echoTestConfig());

                Assert.Contains("> OK: calrezo-config.xml", output);
                Assert.Contains("> OK: ToSendDir <" + Path.Combine(env.Root, "tosend") + ">", output);
                Assert.Contains("> ERROR: SentDir <" + Path.Combine(env.Root, "sent") + ">", output);
                Assert.Contains("> Serveur: localhost:10995", output);
                Assert.Contains("> a.xml: OTA_HotelAvailNotifRQ", output);
                Assert.Contains("> b.xml: OTA_HotelRateAmountNotifRQ", output);
                Assert.Contains("> bad.xml: Invalide", output);
                // The test mode only reports: every file stays in tosend, including the one that
                // is not valid XML.
                Assert.Equal(new[] { "a.xml", "b.xml", "bad.xml" }, env.Files("tosend"));
            }
        }

        [Fact]
        public void Directories_creates_the_missing_folders_and_keeps_the_existing_ones()
        {
            using (TestEnv env = new TestEnv(createDirectories: false))
            {
                // A file already in sent shows that an existing folder is kept with its content
                // rather than recreated.
                env.Write("sent", "kept.xml", TestEnv.Avail);

                CalreZoConfig.Instance.CreateDirectories();

                foreach (string folder in new[] { "tosend", "sent", "response", "incoming", "error", "processing" })
                {
                    Assert.True(Directory.Exists(Path.Combine(env.Root, folder)), folder);
                }
                Assert.Equal(new[] { "kept.xml" }, env.Files("sent"));
            }
        }

        [Fact]
        public void Send_posts_the_message_moves_it_to_sent_and_saves_the_reply()
        {
            using (TestEnv env = new TestEnv())
            {
                env.Write("tosend", "avail.xml", TestEnv.Avail);

                // The path is built from the configured ToSendDir, which TestEnv points at
                // Root/tosend.
                new HttpTransportLayer(Path.Combine(CalreZoConfig.Instance.CalreZo.ToSendDir, "avail.xml")).Execute();

                // The file passes through processing and ends in sent, so neither tosend nor
                // processing keeps a copy.
                Assert.Empty(env.Files("tosend"));
                Assert.Empty(env.Files("processing"));
                Assert.Equal(new[] { "avail.xml" }, env.Files("sent"));
                Assert.Contains("<Reply_RS><Success/></Reply_RS>", env.Read("response", "avail.xml"));
                Request request = env.Platform.Requests.Single();
                Assert.Equal("/demoota/ota", request.Path);
                Assert.Equal("OTA_HotelAvailNotifRQ", request.Headers["Action"]);
                // The Basic credentials come from the Elratec Login and Password in the config:
                // "hotel:secret", Base64-encoded.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("hotel:secret")), request.Headers["Authorization"]);
                Assert.Equal("12345", request.Headers["CPAID"]);
                Assert.Contains("EchoToken=\"A1\"", request.Body);
            }
        }

        [Fact]
        public void Send_of_a_reservation_posts_and_keeps_its_acknowledgement()
        {
            using (TestEnv env = new TestEnv())
            {
                // The Replace puts ConversationId="CID-9" and MessageId="MID-9" in front of
                // EchoToken. The transport then reads them from the file and sends them as the
                // ConversationId and RefMessageId headers.
                env.Write("tosend", "resa.xml", ResNotif.Replace("EchoToken", "ConversationId=\"CID-9\" MessageId=\"MID-9\" EchoToken"));

                new HttpTransportLayer(Path.Combine(CalreZoConfig.Instance.CalreZo.ToSendDir, "resa.xml")).Execute();

                // A reservation is not posted to the OTA URL. It is acknowledged on the ack URL
                // instead, and what sent holds is the acknowledgement named after reservation R7,
                // not resa.xml.
                Assert.Equal(new[] { "R7.xml" }, env.Files("sent"));
                string acknowledgement = env.Read("sent", "R7.xml");
                Assert.Contains("<UniqueID Type=\"RESERVATION\" ID=\"R7\"/>", acknowledgement);
                Assert.Contains("ResResponseType=\"Commit\"", acknowledgement);
                Request request = env.Platform.Requests.Single();
                Assert.Equal("/demoota/ack", request.Path);
                Assert.Equal("Acknowledgment", request.Headers["Action"]);
                Assert.Equal("CID-9", request.Headers["ConversationId"]);
                Assert.Equal("MID-9", request.Headers["RefMessageId"]);
                // The acknowledgement also lands in incoming with an ACK- prefix, and no reply is
                // written to response.
                Assert.Equal(new[] { "ACK-resa.xml" }, env.Files("incoming"));
                Assert.Empty(env.Files("response"));
            }
        }

        [Fact]
        public void SendAll_sends_the_valid_files_and_moves_an_invalid_one_to_error()
        {
            using (TestEnv env = new TestEnv())
            {
                env.Write("tosend", "a.xml", TestEnv.Avail);
                env.Write("tosend", "b.xml", "<OTA_HotelRateAmountNotifRQ/>");
                env.Write("tosend", "bad.xml", "not xml");

                // FetchFilesToSend(false) also yields bad.xml, with its FileInfo as Key. Sending
                // it throws nothing here and moves it to error.
                foreach (var fileItem in DirectoryScanner.Instance.FetchFilesToSend(false))
                {
                    new HttpTransportLayer(fileItem.Key.FullName).Execute();
                }

                Assert.Empty(env.Files("tosend"));
                Assert.Equal(new[] { "a.xml", "b.xml" }, env.Files("sent"));
                Assert.Equal(new[] { "bad.xml" }, env.Files("error"));
                // Only two requests are recorded because bad.xml is never posted. The actions are
                // sorted so the check does not depend on file order.
                Assert.Equal(new[] { "OTA_HotelAvailNotifRQ", "OTA_HotelRateAmountNotifRQ" },
                    env.Platform.Requests.Select(r => r.Headers["Action"]).OrderBy(a => a));
            }
        }

        [Fact]
        public void Mail_acknowledges_and_deletes_a_valid_message_and_keeps_one_without_metadata()
        {
            using (TestEnv env = new TestEnv())
            {
                // The second mail's metadata is just "Bonjour", with no MessageId, Action or
                // ConversationId, so it is reported invalid.
                TestEnv.Mailbox(TestEnv.Mail(Meta, ResNotif), TestEnv.Mail("Bonjour\n", ResNotif));

                string output = TestEnv.Capture(() => Pop3Manager.Instance.FetchAll());

                Assert.Contains("2 message(s)", output);
                Assert.Contains("ERREUR: message invalide", output);
                // The -00 suffix is the first free counter from UniqueFileName. The ACK- file is
                // the acknowledgement of the same reservation.
                Assert.Equal(new[] { "ACK-E7-OTA_HotelResNotifRQ-00.xml", "E7-OTA_HotelResNotifRQ-00.xml" }, env.Files("incoming"));
                string extracted = env.Read("incoming", "E7-OTA_HotelResNotifRQ-00.xml");
                // The MessageId and ConversationId from the metadata are written into the
                // extracted XML as attributes.
                Assert.Contains("ConversationId=\"CID-7\" MessageId=\"MID-7\"", extracted);
                Request request = env.Platform.Requests.Single();
                Assert.Equal("Acknowledgment", request.Headers["Action"]);
                Assert.Equal("MID-7", request.Headers["RefMessageId"]);
                Assert.Equal(new[] { "R7.xml" }, env.Files("sent"));
                // Only the invalid mail is still in the Maildir, because the valid one was deleted
                // when the POP3 session ended.
                Assert.Contains("Bonjour", File.ReadAllText(Assert.Single(TestEnv.MailboxFiles())));
            }
        }

        [Fact]
        public void MailTest_connects_and_counts_the_messages()
        {
            using (new TestEnv())
            {
                // The mail test only counts: both messages must still be in the mailbox
                // afterwards.
                TestEnv.Mailbox(TestEnv.Mail(Meta, ResNotif), TestEnv.Mail(Meta, ResNotif));

                string output = TestEnv.Capture(() => Pop3Manager.Instance.EchoTestMailConfiguration());

                Assert.Contains("> Connexion OK", output);
                Assert.Contains("2 message(s)", output);
                Assert.Equal(2, TestEnv.MailboxFiles().Length);
            }
        }

        [Fact]
        public void MailDebug_sends_a_file_given_by_its_full_path()
        {
            using (TestEnv env = new TestEnv())
            {
                // The file sits outside every configured folder, yet it is still moved out of
                // there and into sent.
                string path = env.Write("elsewhere", "debug.xml", TestEnv.Avail);

                new HttpTransportLayer(new FileInfo(path).FullName).Execute();

                Assert.Empty(env.Files("elsewhere"));
                Assert.Equal(new[] { "debug.xml" }, env.Files("sent"));
                Assert.Equal("OTA_HotelAvailNotifRQ", env.Platform.Requests.Single().Headers["Action"]);
            }
        }

        [Fact]
        public void Window_lists_the_configuration_and_its_button_tests_the_mailbox()
        {
            using (new TestEnv())
            using (MainForm form = new MainForm())
            {
                // The mailbox is filled after the form is built but before the click. The list box
                // is already filled from the config by the constructor.
                TestEnv.Mailbox(TestEnv.Mail(Meta, ResNotif));
                var items = ((ListBox)form.Controls["lboxInfos"]).Items.Cast<object>().Select(i => i.ToString()).ToList();

                // Each list item ends with "\r\n", so the exact match includes it.
                Assert.Contains("OK: calrezo-config.xml\r\n", items);
                foreach (string folder in new[] { "ToSendDir", "SentDir", "ResponseDir", "IncomingDir", "ErrorDir", "ProcessingDir" })
                {
                    Assert.Contains(items, i => i.StartsWith("OK: " + folder + ": "));
                }
                Assert.Contains("Serveur: localhost:10995\r\n", items);

                form.Show();
                ((Button)form.Controls["btTestMail"]).PerformClick();
                Control label = form.Controls["lbMail"];
                // Window messages are pumped with DoEvents for at most 200 × 50 ms = 10 s, until
                // the label starts with "Connexion"; the exact text is checked afterwards.
                for (int i = 0; i < 200 && !label.Text.StartsWith("Connexion"); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal("Connexion OK: 1 message(s)", label.Text);
            }
        }

        /// <summary>
        /// "-SEND" shows that switches match regardless of case. An unknown switch gives None
        /// without setting an error. Each switch gets "file.xml" as its second argument.
        /// </summary>
        [Theory]
        [InlineData("-test", "Test")]
        [InlineData("-directories", "Directories")]
        [InlineData("-SEND", "Send")]
        [InlineData("-sendall", "SendAll")]
        [InlineData("-mail", "Mail")]
        [InlineData("-mailtest", "MailTest")]
        [InlineData("-maildebug", "MailDebug")]
        [InlineData("-unknown", "None")]
        public void CommandLine_maps_each_switch_to_its_mode(string option, string mode)
        {
            CommandLineHelper clArgs = new CommandLineHelper(new[] { option, "file.xml" });

            Assert.Equal(mode, clArgs.LaunchMode.ToString());
            Assert.Null(clArgs.error);
        }

        [Fact]
        public void CommandLine_send_and_maildebug_without_a_file_set_an_error()
        {
            // Both switches need a file argument. Without it the mode falls back to None and error
            // is set.
            foreach (string option in new[] { "-send", "-maildebug" })
            {
                CommandLineHelper clArgs = new CommandLineHelper(new[] { option });

                Assert.Equal(CommandLineLaunchMode.None, clArgs.LaunchMode);
                Assert.NotNull(clArgs.error);
            }
        }
    }
}
