// Stand-in for the OpenPop.NET library, which no package registry serves: only the members that
// Pop3Manager calls, handing the POP3 and MIME work on to MailKit and MimeKit.
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit.Security;
using MimeKit;

namespace OpenPop.Pop3
{
    /// <summary>
    /// Messages are numbered from 1. Deletions take effect at QUIT, when the client is disposed.
    /// </summary>
    public class Pop3Client : IDisposable
    {
        private readonly MailKit.Net.Pop3.Pop3Client client = new MailKit.Net.Pop3.Pop3Client();

        public void Connect(string hostname, int port, bool useSsl)
        {
            client.Connect(hostname, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        public void Authenticate(string username, string password)
        {
            client.Authenticate(username, password);
        }

        public int GetMessageCount()
        {
            return client.Count;
        }

        public Mime.Message GetMessage(int messageNumber)
        {
            return new Mime.Message(client.GetMessage(messageNumber - 1));
        }

        public void DeleteMessage(int messageNumber)
        {
            client.DeleteMessage(messageNumber - 1);
        }

        public void Dispose()
        {
            if (client.IsConnected)
            {
                client.Disconnect(true);
            }
            client.Dispose();
        }
    }
}

namespace OpenPop.Mime
{
    public class Message
    {
        private readonly MimeMessage message;

        public Message(MimeMessage message)
        {
            this.message = message;
            Headers = new Header.MessageHeader(message);
        }

        public Header.MessageHeader Headers { get; private set; }

        public MessagePart FindFirstPlainTextVersion()
        {
            TextPart part = message.BodyParts.OfType<TextPart>()
                .FirstOrDefault(p => p.IsPlain && !p.IsAttachment);
            return part == null ? null : new MessagePart(part);
        }

        public List<MessagePart> FindAllAttachments()
        {
            return message.Attachments.OfType<MimePart>().Select(p => new MessagePart(p)).ToList();
        }
    }

    public class MessagePart
    {
        private readonly MimePart part;

        public MessagePart(MimePart part)
        {
            this.part = part;
        }

        public string FileName
        {
            // A part without a file name gives null in this stub, while OpenPop.NET gives the text
            // "(no name)".
            get { return part.FileName; }
        }

        /// <summary>
        /// The decoded body as it was sent, line endings included.
        /// </summary>
        public string GetBodyAsText()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                part.Content.DecodeTo(stream);
                return (part.ContentType.CharsetEncoding ?? System.Text.Encoding.UTF8).GetString(stream.ToArray());
            }
        }
    }
}

namespace OpenPop.Mime.Header
{
    public class MessageHeader
    {
        public MessageHeader(MimeMessage message)
        {
            MailboxAddress from = message.From.Mailboxes.FirstOrDefault();
            From = new RfcMailAddress(from == null ? null : from.Address);
            Subject = message.Subject;
        }

        public RfcMailAddress From { get; private set; }
        public string Subject { get; private set; }
    }

    public class RfcMailAddress
    {
        public RfcMailAddress(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }
}
