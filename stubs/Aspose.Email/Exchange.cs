// Stand-in for the paid Aspose.Email library's Exchange Web Services client (not used here). No
// Exchange server can be had, so each mailbox is kept as a folder tree on this machine, under the
// folder named by the LANVATOR_EXCHANGE_DIR environment variable (by default "LanvaTor/Exchange"
// in the user's local data folder), one mailbox per server host and user: "primary" holds the
// mailbox's folders, and an "archive" folder, where one is made, is its archive mailbox.
using Aspose.Email.Clients.Exchange;

namespace Aspose.Email.Clients.Exchange
{
    public class ExchangeFolderInfo
    {
        public string Uri { get; set; }
    }

    public class ExchangeMailboxInfo
    {
        public string RootUri => "primary";
        public string InboxUri => "primary/Inbox";
        public string DraftsUri => "primary/Drafts";
        public string OutboxUri => "primary/Outbox";
        public string SentItemsUri => "primary/Sent Items";
        public string JunkeMailsUri => "primary/Junk E-mail";
        public string DeletedItemsUri => "primary/Deleted Items";
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    public interface IEWSClient : IDisposable
    {
        ExchangeMailboxInfo MailboxInfo { get; }
        ExchangeFolderInfo GetFolderInfo(string folderUri);
        bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folder);
        ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName);
        string AppendMessage(string folderUri, MailMessage message);
        void SetReadFlag(string messageUri, bool isRead);
    }

    public static class EWSClient
    {
        public static IEWSClient GetEWSClient(string mailboxUri, string username, string password)
        {
            if (!Uri.TryCreate(mailboxUri, UriKind.Absolute, out var server) || (server.Scheme != "http" && server.Scheme != "https"))
                throw new Exception("Unable to connect to the remote server: invalid mailbox URI \"" + mailboxUri + "\"");
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                throw new Exception("The request failed with HTTP status 401: Unauthorized.");

            var store = Environment.GetEnvironmentVariable("LANVATOR_EXCHANGE_DIR");
            if (string.IsNullOrEmpty(store))
                store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanvaTor", "Exchange");
            var user = string.Join("_", username.Split(Path.GetInvalidFileNameChars()));
            return new LocalMailboxClient(Path.Combine(store, server.Host, user));
        }
    }

    internal sealed class LocalMailboxClient : IEWSClient
    {
        private const string FolderNotFound = "Cannot get folder information\r\nErrorFolderNotFound\r\nThe specified folder could not be found in the store.";
        private readonly string mailbox;

        public LocalMailboxClient(string mailbox)
        {
            this.mailbox = mailbox;
            foreach (var uri in new[] { MailboxInfo.InboxUri, MailboxInfo.DraftsUri, MailboxInfo.OutboxUri, MailboxInfo.SentItemsUri, MailboxInfo.JunkeMailsUri, MailboxInfo.DeletedItemsUri })
                Directory.CreateDirectory(PathOf(uri));
        }

        public ExchangeMailboxInfo MailboxInfo { get; } = new();

        private string PathOf(string uri) => Path.Combine(mailbox, uri);

        public ExchangeFolderInfo GetFolderInfo(string folderUri)
        {
            if (folderUri == "archivemsgfolderroot") folderUri = "archive";
            if (!Directory.Exists(PathOf(folderUri))) throw new Exception(FolderNotFound);
            return new ExchangeFolderInfo { Uri = folderUri };
        }

        public bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folder)
        {
            var uri = parentFolderUri + "/" + folderName;
            folder = Directory.Exists(PathOf(uri)) ? new ExchangeFolderInfo { Uri = uri } : null;
            return folder != null;
        }

        public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName)
        {
            GetFolderInfo(parentFolderUri);
            var uri = parentFolderUri + "/" + folderName;
            if (Directory.Exists(PathOf(uri))) throw new InvalidOperationException("A folder with the specified name already exists.");
            Directory.CreateDirectory(PathOf(uri));
            return new ExchangeFolderInfo { Uri = uri };
        }

        /// <summary>Stores the message as an EML file in the folder; its id is its place in the mailbox.</summary>
        public string AppendMessage(string folderUri, MailMessage message)
        {
            GetFolderInfo(folderUri);
            var id = folderUri + "/" + Guid.NewGuid().ToString("N") + ".eml";
            message.Save(PathOf(id), SaveOptions.DefaultEml);
            return id;
        }

        /// <summary>Records the read state of a stored message in the mailbox's "read.txt".</summary>
        public void SetReadFlag(string messageUri, bool isRead)
        {
            if (!File.Exists(PathOf(messageUri))) throw new Exception("The specified object was not found in the store.");
            File.AppendAllText(Path.Combine(mailbox, "read.txt"), $"{messageUri}\t{isRead}\n");
        }

        public void Dispose() { }
    }
}
