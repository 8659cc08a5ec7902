// Stand-in for the paid Aspose.Email library (not used here): the MAPI message view of a mail
// message. .msg files are written through MsgKit and read back through MsgReader.
using System.Text;
using MimeKit;
using OpenMcdf;
using OutlookMessage = MsgReader.Outlook.Storage.Message;

namespace Aspose.Email.Mapi
{
    [Flags]
    public enum MapiMessageFlags : long
    {
        /// <summary>
        /// Only the read flag is defined here; Aspose's enum also holds the other MAPI message
        /// flags.
        /// </summary>
        MSGFLAG_READ = 1
    }

    public class MailConversionOptions { }

    public class MapiAttachment
    {
        public string FileName { get; init; }
        public string ItemId { get; init; }
        public string Extension { get; init; }
    }

    public class MapiMessage : IDisposable
    {
        private readonly MailMessage mail;

        private MapiMessage(MailMessage mail) => this.mail = mail;

        public static MapiMessage FromMailMessage(MailMessage message) => new(message);

        /// <summary>Reads a .msg file: its sender, recipients, subject, date, bodies, attachments and read flag.</summary>
        public static MapiMessage FromStream(Stream stream)
        {
            // Read from the stream's current position on.
            var data = new MemoryStream();
            stream.CopyTo(data);
            var flags = MessageFlags(data);
            data.Position = 0;
            using var msg = new OutlookMessage(data);
            var mime = new MimeMessage { Subject = msg.Subject ?? "" };
            if (msg.Sender?.Email is { Length: > 0 } sender) mime.From.Add(new MailboxAddress(msg.Sender.DisplayName, sender));
            if (msg.SentOn is { } sent) mime.Date = sent;
            foreach (var recipient in msg.Recipients)
            {
                var list = recipient.Type switch
                {
                    MsgReader.Outlook.RecipientType.Cc => mime.Cc,
                    MsgReader.Outlook.RecipientType.Bcc => mime.Bcc,
                    _ => mime.To
                };
                list.Add(new MailboxAddress(recipient.DisplayName, recipient.Email ?? ""));
            }
            var body = new BodyBuilder { TextBody = msg.BodyText, HtmlBody = msg.BodyHtml };
            foreach (var attachment in msg.Attachments.OfType<OutlookMessage.Attachment>())
            {
                var part = body.Attachments.Add(attachment.FileName, attachment.Data);
                if (!string.IsNullOrEmpty(attachment.ContentId)) part.ContentId = attachment.ContentId;
            }
            mime.Body = body.ToMessageBody();
            return new MapiMessage(new MailMessage(mime, (flags & (int)MapiMessageFlags.MSGFLAG_READ) != 0));
        }

        /// <summary>
        /// PR_MESSAGE_FLAGS (0x0E07, a 32-bit integer) from a .msg's top-level property stream;
        /// where an update is given, the flags are replaced by what it returns.
        /// </summary>
        private static int MessageFlags(Stream msg, Func<int, int> update = null)
        {
            msg.Position = 0;
            using var root = RootStorage.Open(msg, StorageModeFlags.LeaveOpen);
            using var properties = root.OpenStream("__properties_version1.0");
            var data = new byte[properties.Length];
            properties.ReadExactly(data);
            // The top-level property stream has a 32-byte header, then 16-byte entries: the tag,
            // the property flags and an 8-byte value.
            for (var i = 32; i + 16 <= data.Length; i += 16)
            {
                if (BitConverter.ToUInt32(data, i) != 0x0E070003) continue;
                var flags = BitConverter.ToInt32(data, i + 8);
                if (update != null)
                {
                    flags = update(flags);
                    properties.Position = i + 8;
                    properties.Write(BitConverter.GetBytes(flags));
                }
                return flags;
            }
            return 0;
        }

        public string Subject => mail.Subject;
        public string SenderEmailAddress => mail.From?.Address;
        public DateTime DeliveryTime => mail.Date;
        public MapiMessageFlags Flags => mail.IsRead ? MapiMessageFlags.MSGFLAG_READ : 0;

        /// <summary>The plain-text body as an RTF document.</summary>
        public string BodyRtf
        {
            get
            {
                var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\f0\fs22 ");
                foreach (var c in (mail.Body ?? "").Replace("\r\n", "\n"))
                {
                    rtf.Append(c switch
                    {
                        '\\' => @"\\",
                        '{' => @"\{",
                        '}' => @"\}",
                        '\n' => "\\par\n",
                        _ when c > 127 => $@"\u{(short)c}?",
                        _ => c.ToString()
                    });
                }
                return rtf.Append('}').ToString();
            }
        }

        /// <summary>
        /// Unlike Aspose, which builds a new MailMessage from the MAPI properties, this stub
        /// ignores the options and returns the wrapped message itself, so changes to it show in
        /// this MapiMessage.
        /// </summary>
        public MailMessage ToMailMessage(MailConversionOptions options) => mail;

        public void Save(string path, SaveOptions options) => mail.Save(path, options);

        public void Save(Stream stream, SaveOptions options) => mail.Save(stream, options);

        internal void SaveMsg(Stream stream, bool template)
        {
            var from = mail.From;
            using var email = new MsgKit.Email(new MsgKit.Sender(from?.Address ?? "", from?.DisplayName ?? from?.Address ?? ""), Subject ?? "", template);
            foreach (var to in mail.To) email.Recipients.AddTo(to.Address, to.DisplayName ?? to.Address);
            foreach (var cc in mail.CC) email.Recipients.AddCc(cc.Address, cc.DisplayName ?? cc.Address);
            foreach (var bcc in mail.Bcc) email.Recipients.AddBcc(bcc.Address, bcc.DisplayName ?? bcc.Address);
            email.BodyText = mail.Body;
            email.BodyHtml = mail.HtmlBody;
            email.SentOn = mail.Mime.Date.UtcDateTime;
            foreach (var attachment in mail.Attachments.Concat(mail.LinkedResources))
            {
                var data = new MemoryStream();
                attachment.Save(data);
                data.Position = 0;
                var contentId = (attachment as LinkedResource)?.ContentId ?? "";
                email.Attachments.Add(data, attachment.Name, -1, contentId != "", contentId);
            }
            var msg = new MemoryStream();
            email.Save(msg);
            // MsgKit writes the message flags itself, as unread; the read flag is set afterwards.
            if (mail.IsRead) MessageFlags(msg, flags => flags | (int)MapiMessageFlags.MSGFLAG_READ);
            msg.Position = 0;
            msg.CopyTo(stream);
        }

        public void Dispose() { }
    }
}
