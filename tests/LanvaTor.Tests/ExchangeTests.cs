using Aspose.Email.Clients.Exchange.WebService;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using Xunit;

namespace LanvaTor.Tests;

public class ExchangeTests
{
    private const string Server = "https://exchange.example.com/EWS/Exchange.asmx";

    /// <summary>
    /// Each user's mailbox sits under LANVATOR_EXCHANGE_DIR, by the host of Server and then the
    /// user, as folders of .eml files. The variable must be set, or Path.Combine throws on null.
    /// </summary>
    private static string Mailbox(string user) =>
        Path.Combine(Environment.GetEnvironmentVariable("LANVATOR_EXCHANGE_DIR")!, "exchange.example.com", user);

    private static int Count(string user, string folder) =>
        Directory.GetFiles(Path.Combine(Mailbox(user), folder), "*.eml").Length;

    /// <summary>
    /// Checking the root node uploads the whole loaded tree.
    /// </summary>
    private static async Task<ExportProgressViewModel> UploadViewModel(string path, string loadType, string user, bool primary, string folderName)
    {
        var nodes = await ExportTests.LoadTree(path, loadType);
        nodes[0].IsChecked = true;
        return new ExportProgressViewModel(nodes, loadType, false, "liveserver", null, false, null, null, null)
        {
            Client = EWSClient.GetEWSClient(Server, user, "secret"),
            IsPrimaryChecked = primary,
            ArchiveName = folderName
        };
    }

    [AvaloniaFact]
    public async Task MboxTree_ToPrimaryMailbox_InboxLandsInInbox()
    {
        // A fresh user per run gives an empty mailbox, so counts from earlier runs never add in.
        var user = "primary-" + Guid.NewGuid().ToString("N");
        await ExportTests.RunExport(await UploadViewModel(MailFixtures.MboxFolder(), "Mbox", user, true, ""));

        // The fixture Inbox holds 22 messages; the trial cap of 20 a folder applies to uploads as
        // well.
        Assert.Equal(20, Count(user, "primary/Inbox"));
        // Into the primary mailbox, the mbox Sent folder lands in Sent Items; into an archive it
        // keeps the name Sent.
        Assert.Equal(3, Count(user, "primary/Sent Items"));
        Assert.Equal(2, Count(user, "primary/Old/Archive"));
        // Even messages were read; their read state is recorded by the server.
        Assert.Equal(10 + 2 + 1, File.ReadAllLines(Path.Combine(Mailbox(user), "read.txt")).Length);
    }

    [AvaloniaFact]
    public async Task ThunderbirdTree_IntoNamedPrimaryFolderThenTwiceIntoRoot()
    {
        var user = "named-" + Guid.NewGuid().ToString("N");
        var profile = MailFixtures.ThunderbirdProfile();
        await ExportTests.RunExport(await UploadViewModel(profile, "Thunderbird", user, true, "Imported"));

        // Under a named folder the whole tree is kept, with the account folders (Local Folders,
        // the IMAP host) as the top level, and the mailbox's own Inbox is left empty.
        Assert.Equal(20, Count(user, "primary/Imported/Local Folders/Inbox"));
        Assert.Equal(3, Count(user, "primary/Imported/Local Folders/Inbox/Projects"));
        Assert.Equal(4, Count(user, "primary/Imported/Local Folders/Archive"));
        Assert.Equal(20, Count(user, "primary/Imported/imap.example.com/INBOX"));
        Assert.Equal(0, Count(user, "primary/Inbox"));

        // Into the mailbox's root twice: the second upload goes into the folders that the first made.
        await ExportTests.RunExport(await UploadViewModel(profile, "Thunderbird", user, true, ""));
        await ExportTests.RunExport(await UploadViewModel(profile, "Thunderbird", user, true, ""));
        // 20 from each of the two root uploads: the trial cap counts per upload, not the messages
        // a folder already holds.
        Assert.Equal(40, Count(user, "primary/Local Folders/Inbox"));
    }

    [AvaloniaFact]
    public async Task MboxTree_ToExistingArchive()
    {
        var user = "archive-" + Guid.NewGuid().ToString("N");
        // An "archive" folder in the mailbox is what makes the server report an archive; the next
        // test shows what happens without one.
        Directory.CreateDirectory(Path.Combine(Mailbox(user), "archive"));
        await ExportTests.RunExport(await UploadViewModel(MailFixtures.MboxFolder(), "Mbox", user, false, ""));

        Assert.Equal(20, Count(user, "archive/Inbox"));
        Assert.Equal(3, Count(user, "archive/Sent"));
        // With primary unchecked nothing goes into the primary mailbox.
        Assert.Equal(0, Count(user, "primary/Inbox"));
    }

    [AvaloniaFact]
    public async Task Archive_WhenMailboxHasNone_ShowsInPlaceArchiveWindow()
    {
        var user = "noarchive-" + Guid.NewGuid().ToString("N");
        var owner = TestApp.MainWindow;
        owner.Show();
        var progress = new ProgressWindow { DataContext = await UploadViewModel(MailFixtures.MboxFolder(), "Mbox", user, false, "Old mail") };
        var closed = progress.ShowDialog(owner);

        var notice = await TestApp.WaitForDialog<InPlaceArchiveWindow>(progress);
        Assert.Contains("not enabled", notice.FindControl<TextBlock>("MessageText")!.Text);
        notice.Click("OK");
        await TestApp.WaitFor(() => closed.IsCompleted);
        // Dismissing the notice must not create an archive.
        Assert.False(Directory.Exists(Path.Combine(Mailbox(user), "archive")));
    }

    [AvaloniaFact]
    public async Task LoginWindow_AsksForFieldsShowsFailureThenUploads()
    {
        var nodes = await ExportTests.LoadTree(MailFixtures.MboxFolder(), "Mbox");
        // Only Sent is checked, so 3 messages are uploaded.
        nodes[0].Nodes.Single(n => n.Name == "Sent").IsChecked = true;
        var owner = TestApp.MainWindow;
        owner.Show();
        var serverWindow = new ExchangeServerWindow
        {
            DataContext = new ExchangeServerViewModel(nodes, "Mbox", "liveserver", false, null, null) { IsCreatePrimaryChecked = true, PrimaryMailbox = "From Sent" }
        };
        _ = serverWindow.ShowDialog(owner);
        serverWindow.Click("Next");
        var login = await TestApp.WaitForDialog<ExchangeLoginWindow>(serverWindow);

        // The checks run in order: server URL first, then password, as the username is already
        // filled in.
        Assert.Equal("Please enter the server URL.", await TestApp.MessageAfterClick(login, "Sign in"));
        login.FindControl<TextBox>("ServerTextBox")!.Text = "exchange.example.com";
        login.FindControl<TextBox>("UsernameTextBox")!.Text = "login-user";
        Assert.Equal("Please enter the password.", await TestApp.MessageAfterClick(login, "Sign in"));
        login.FindControl<TextBox>("PasswordTextBox")!.Text = "secret";
        // A bare host name is not reachable; only the full EWS URL of Server signs in.
        Assert.StartsWith("Unable to sign in: Unable to connect to the remote server", await TestApp.MessageAfterClick(login, "Sign in"));

        login.FindControl<TextBox>("ServerTextBox")!.Text = Server;
        login.Click("Sign in");
        // The server window closes once the upload ends; the messages then sit under the folder
        // named by PrimaryMailbox.
        await TestApp.WaitFor(() => !serverWindow.IsVisible, seconds: 60);
        Assert.Equal(3, Count("login-user", "primary/From Sent/Sent"));
    }
}
