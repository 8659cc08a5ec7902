using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using MimeKit;

namespace LanvaTor.Tests;

/// <summary>Writes the mail that the tests load: mbox files, maildir folders, profiles.</summary>
public static class MailFixtures
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("lanvator-mail").FullName;

    /// <summary>
    /// Message i of a folder: from alice (even i) or bob, with no display name (odd i), dated
    /// 1 January 2024 plus i days, with an attachment when i is a multiple of 5, read when i is even.
    /// </summary>
    public static MimeMessage Message(string folder, int i)
    {
        var message = new MimeMessage { Subject = $"{folder} message {i}", Date = new DateTimeOffset(2024, 1, 1, 9, 0, 0, TimeSpan.Zero).AddDays(i) };
        message.From.Add(i % 2 == 0 ? new MailboxAddress("Alice Adams", "alice@example.com") : new MailboxAddress("", "bob@example.org"));
        message.To.Add(new MailboxAddress("Carol", "carol@example.net"));
        message.Headers.Add("X-Mozilla-Status", i % 2 == 0 ? "0001" : "0000");
        var body = new BodyBuilder { TextBody = $"Body of {folder} message {i}.\nword{i}", HtmlBody = $"<html><body><p>Body of {folder} message {i}.</p><p>word{i}</p></body></html>" };
        if (i % 5 == 0) body.Attachments.Add($"report{i}.txt", System.Text.Encoding.UTF8.GetBytes($"attachment of message {i}"));
        message.Body = body.ToMessageBody();
        return message;
    }

    public static void WriteMbox(string path, string folder, int count)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        for (var i = 0; i < count; i++)
        {
            var message = Message(folder, i);
            var from = System.Text.Encoding.ASCII.GetBytes($"From {message.From.Mailboxes.First().Address} {message.Date.UtcDateTime:ddd MMM d HH:mm:ss yyyy}\n");
            stream.Write(from);
            message.WriteTo(FormatOptions.Default, stream);
            stream.Write("\n"u8);
        }
    }

    /// <summary>
    /// A Thunderbird profile: Local Folders with Inbox (25), Inbox.sbd/Projects (3) and a maildir
    /// Archive (4 in cur); an IMAP account imap.example.com with INBOX (25).
    /// </summary>
    public static string ThunderbirdProfile()
    {
        var profile = NewFolder();
        var local = Path.Combine(profile, "Mail", "Local Folders");
        WriteMbox(Path.Combine(local, "Inbox"), "Inbox", 25);
        File.WriteAllText(Path.Combine(local, "Inbox.msf"), "index");
        WriteMbox(Path.Combine(local, "Inbox.sbd", "Projects"), "Projects", 3);
        var cur = Directory.CreateDirectory(Path.Combine(local, "Archive", "cur")).FullName;
        for (var i = 0; i < 4; i++) Message("Archive", i).WriteTo(Path.Combine(cur, $"{i}.eml"));
        WriteMbox(Path.Combine(profile, "ImapMail", "imap.example.com", "INBOX"), "INBOX", 25);
        return profile;
    }

    /// <summary>A folder of MBOX files: Inbox.mbox (22), Sent.mbox (3) and Old/Archive.mbx (2).</summary>
    public static string MboxFolder()
    {
        var folder = NewFolder();
        WriteMbox(Path.Combine(folder, "Inbox.mbox"), "Inbox", 22);
        WriteMbox(Path.Combine(folder, "Sent.mbox"), "Sent", 3);
        WriteMbox(Path.Combine(folder, "Old", "Archive.mbx"), "Archive", 2);
        return folder;
    }

    /// <summary>Clicks the button whose content, or a text inside it, is the given text: its Click, then its Command.</summary>
    public static void Click(this Control root, string text)
    {
        var button = root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, text)
            || (b.Content is ILogical content && content.GetSelfAndLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)));
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
    }
}
