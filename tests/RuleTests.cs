/*
 * xUnit tests of the error paths behind the jobs: an unreachable platform, error and non-XML
 * replies, reservations that cannot be identified, encoding, target detection, file-name counters,
 * repair of malformed XML, and an echo token that would leave incoming. Each test builds a TestEnv
 * and, where needed, swaps Platform.Reply or passes other URLs and retry counts. It then checks
 * the exception type and message, the folder each file ends in, and how many requests reached the
 * platform.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using QuataDor.Config;
using QuataDor.Service;
using QuataDor.Tools;
using Xunit;

namespace QuataDor.Tests
{
    /// <summary>
    /// The error paths and rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The path is built directly under Root/tosend, and whatever Execute throws reaches the
        /// caller.
        /// </summary>
        static void Send(TestEnv env, string name)
        {
            new HttpTransportLayer(Path.Combine(env.Root, "tosend", name)).Execute();
        }

        [Fact]
        public void Unreachable_platform_is_tried_NbRetry_times_and_the_file_goes_back()
        {
            // FreePort returns a port that was just released, so nothing listens on it and every
            // attempt fails with a WebException. NbRetry is 3.
            using (TestEnv env = new TestEnv(nbRetry: 3, url: string.Format("http://localhost:{0}/demoota/ota", TestEnv.FreePort())))
            {
                env.Write("tosend", "a.xml", TestEnv.Avail);

                string output = TestEnv.Capture(() => Assert.Throws<WebException>(() => Send(env, "a.xml")));

                // "Essai 3" present and "Essai 4" absent means exactly three attempts were made.
                Assert.Contains("Essai 3, Envoi", output);
                Assert.DoesNotContain("Essai 4", output);
                // After a network failure the file goes back from processing to tosend, unlike
                // after an error reply.
                Assert.Equal(new[] { "a.xml" }, env.Files("tosend"));
                Assert.Empty(env.Files("processing"));
                Assert.Empty(env.Files("sent"));
            }
        }

        [Fact]
        public void Error_reply_moves_the_file_to_error_but_type_3_is_only_logged()
        {
            using (TestEnv env = new TestEnv(nbRetry: 3))
            {
                env.Write("tosend", "a.xml", TestEnv.Avail);
                env.Write("tosend", "b.xml", TestEnv.Avail);
                // An Error element without a type throws an Exception carrying the element's text.
                // With type="3" the next reply is only logged, and b.xml is still sent.
                env.Platform.Reply = body => "<R><Error>refusé</Error></R>";

                Exception error = Assert.Throws<Exception>(() => Send(env, "a.xml"));
                env.Platform.Reply = body => "<R><Error type=\"3\">avertissement</Error></R>";
                Send(env, "b.xml");

                Assert.Equal("refusé", error.Message);
                Assert.Equal(new[] { "a.xml" }, env.Files("error"));
                Assert.Equal(new[] { "b.xml" }, env.Files("sent"));
                // Two requests despite NbRetry 3: an error reply is not retried.
                Assert.Equal(2, env.Platform.Requests.Count);
            }
        }

        [Fact]
        public void Reply_that_is_not_xml_moves_the_file_to_error_without_retry()
        {
            using (TestEnv env = new TestEnv(nbRetry: 3))
            {
                env.Write("tosend", "a.xml", TestEnv.Avail);
                // A reply that is not XML throws XmlException after one request and moves the file
                // to error.
                env.Platform.Reply = body => "Service indisponible";

                Assert.Throws<XmlException>(() => Send(env, "a.xml"));

                Assert.Equal(new[] { "a.xml" }, env.Files("error"));
                Assert.Single(env.Platform.Requests);
            }
        }

        [Fact]
        public void Reservation_needs_a_known_OTA_version_and_a_reservation_id()
        {
            using (TestEnv env = new TestEnv())
            {
                // An OTA 2006 reservation takes its id from HotelReservationID's ResID_Value,
                // which gives R2006.xml in sent.
                env.Write("tosend", "v2006.xml", "<OTA_HotelResNotifRQ xmlns=\"http://www.opentravel.org/OTA/2006/01\"><HotelReservations><HotelReservation>" +
                    "<ResGlobalInfo><HotelReservationIDs><HotelReservationID ResID_Source=\"ELRATEC\" ResID_Value=\"R2006\"/></HotelReservationIDs>" +
                    "</ResGlobalInfo></HotelReservation></HotelReservations></OTA_HotelResNotifRQ>");
                // An unknown namespace fails the version check.
                env.Write("tosend", "unknown.xml", "<OTA_HotelResNotifRQ xmlns=\"urn:other\"><UniqueID Type=\"RESERVATION\" ID=\"R1\"/></OTA_HotelResNotifRQ>");
                // A UniqueID whose Type is not RESERVATION gives no reservation id.
                env.Write("tosend", "noid.xml", "<OTA_HotelResNotifRQ xmlns=\"" + TestEnv.OTA2001 + "\"><UniqueID Type=\"OTHER\" ID=\"R1\"/></OTA_HotelResNotifRQ>");

                Send(env, "v2006.xml");
                Exception unknown = Assert.Throws<Exception>(() => Send(env, "unknown.xml"));
                Exception noid = Assert.Throws<Exception>(() => Send(env, "noid.xml"));

                Assert.Equal(new[] { "R2006.xml" }, env.Files("sent"));
                Assert.Equal("Impossible d'identifier la version d'OTA !", unknown.Message);
                Assert.Equal("Impossible de trouver le numéro de réservation !", noid.Message);
                Assert.Equal(new[] { "noid.xml", "unknown.xml" }, env.Files("error"));
                // The single request is the 2006 acknowledgement; both rejected files fail before
                // anything is posted.
                Assert.Single(env.Platform.Requests);
            }
        }

        [Fact]
        public void Accented_file_declared_iso_8859_1_reaches_the_platform_unchanged()
        {
            using (TestEnv env = new TestEnv())
            {
                // The file is written as ISO-8859-1 bytes with a matching declaration. The
                // Platform's StreamReader decodes UTF-8 unless a byte order mark says otherwise,
                // so this assertion passes only if the one-byte ô arrives re-encoded.
                File.WriteAllBytes(Path.Combine(env.Root, "tosend", "a.xml"), Encoding.GetEncoding("iso-8859-1").GetBytes(
                    "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<OTA_HotelAvailNotifRQ HotelName=\"Hôtel Bellevue\"/>"));

                Send(env, "a.xml");

                Assert.Contains("HotelName=\"Hôtel Bellevue\"", env.Platform.Requests.Single().Body);
            }
        }

        [Fact]
        public void Target_is_detected_from_both_urls()
        {
            // Both URLs on demoota give Test, both production URLs give Production, and a mixed
            // pair gives Inconnu.
            foreach (var target in new[] {
                new { ota = "http://h/demoota/ota", ack = "http://h/demoota/ack", expected = "Test" },
                new { ota = "https://h/ota/HOTEL", ack = "https://h/ota/ack", expected = "Production" },
                new { ota = "http://h/demoota/ota", ack = "https://h/ota/ack", expected = "Inconnu" } })
            {
                using (new TestEnv(url: target.ota, ackUrl: target.ack))
                {
                    Assert.Equal(target.expected, CalreZoConfig.Instance.TargetPlatform.GetValue());
                }
            }
        }

        [Fact]
        public void UniqueFileName_adds_the_first_free_counter()
        {
            using (TestEnv env = new TestEnv())
            {
                // Writing and then deleting leaves the folder in place without the file, so the
                // free path comes back unchanged.
                string free = env.Write("sent", "free.xml", "");
                File.Delete(free);
                string taken = env.Write("sent", "a.xml", "");
                // With a.xml and a-00.xml taken, the counter is put before the extension and goes
                // up to the first free value: a-01.xml.
                env.Write("sent", "a-00.xml", "");

                Assert.Equal(free, DirectoryScanner.Instance.UniqueFileName(free));
                Assert.Equal(Path.Combine(env.Root, "sent", "a-01.xml"), DirectoryScanner.Instance.UniqueFileName(taken));
            }
        }

        [Fact]
        public void Doubled_quote_after_a_number_is_repaired_before_sending()
        {
            using (TestEnv env = new TestEnv())
            {
                // Version="1"" has a doubled quote after the number. Getting the root element name
                // back as Value shows the text parsed after the repair.
                env.Write("tosend", "a.xml", "<?xml version=\"1.0\"?>\n<OTA_HotelAvailNotifRQ Version=\"1\"\" EchoToken=\"A1\"/>");

                Assert.Equal("OTA_HotelAvailNotifRQ", DirectoryScanner.Instance.FetchFilesToSend(false).Single().Value);
            }
        }

        [Fact]
        public void Mail_whose_echo_token_leaves_the_incoming_folder_is_rejected_and_kept()
        {
            using (TestEnv env = new TestEnv())
            {
                // The echo token "../../escape" would build an extracted path outside incoming.
                TestEnv.Mailbox(TestEnv.Mail("MessageId=M\nAction=OTA_HotelResNotifRQ\nConversationId=C\n",
                    "<OTA_HotelResNotifRQ xmlns=\"" + TestEnv.OTA2001 + "\" EchoToken=\"../../escape\"><UniqueID Type=\"RESERVATION\" ID=\"R1\"/></OTA_HotelResNotifRQ>"));

                TestEnv.Capture(() => Pop3Manager.Instance.FetchAll());

                // The mail is rejected before anything is written or posted, and it stays in the
                // mailbox.
                Assert.Empty(env.Files("incoming"));
                Assert.False(Directory.GetFiles(env.Root, "*escape*", SearchOption.AllDirectories).Any());
                Assert.Empty(env.Platform.Requests);
                Assert.Single(TestEnv.MailboxFiles());
            }
        }
    }
}
