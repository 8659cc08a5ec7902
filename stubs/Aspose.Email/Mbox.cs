// Stand-in for the paid Aspose.Email library (not used here): mbox readers. The mbox format is
// parsed by MimeKit; a message's mbox "Status" header gives its read state.
using MimeKit;

namespace Aspose.Email.Storage.Mbox
{
    public class MboxLoadOptions { }

    public class MboxStorageReader : IDisposable
    {
        private readonly Stream stream;
        private readonly bool leaveOpen;
        private readonly MimeParser parser;

        protected MboxStorageReader(Stream stream, bool leaveOpen)
        {
            this.stream = stream;
            this.leaveOpen = leaveOpen;
            parser = new MimeParser(stream, MimeFormat.Mbox);
        }

        public static MboxStorageReader CreateReader(Stream stream, MboxLoadOptions options) => new(stream, false);

        /// <summary>The next message of the mbox, or null at its end.</summary>
        public MailMessage ReadNextMessage() => parser.IsEndOfStream ? null : new MailMessage(parser.ParseMessage());

        public IEnumerable<MailMessage> EnumerateMessages()
        {
            for (var message = ReadNextMessage(); message != null; message = ReadNextMessage())
                yield return message;
        }

        /// <summary>Counts the messages left from the reader's position.</summary>
        public int GetTotalItemsCount() => EnumerateMessages().Count();

        public void Dispose()
        {
            if (!leaveOpen) stream.Dispose();
        }
    }

    public class MboxrdStorageReader : MboxStorageReader
    {
        public MboxrdStorageReader(Stream stream, bool leaveOpen) : base(stream, leaveOpen) { }
    }
}
