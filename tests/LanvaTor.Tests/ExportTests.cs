using System.Collections.ObjectModel;
using System.IO.Compression;
using Aspose.Email.Mapi;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanvaTor.Helpers;
using LanvaTor.Models;
using LanvaTor.Services;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using Xunit;

namespace LanvaTor.Tests;

public class ExportTests
{
    /// <summary>
    /// nodes[0] is the root for the source path; its counts are loaded before any export reads
    /// them.
    /// </summary>
    internal static async Task<ObservableCollection<TreeNode>> LoadTree(string path, string loadType)
    {
        var nodes = new ObservableCollection<TreeNode>();
        await MBOXHelper.CreateTreeNodes(path, loadType, nodes);
        await MBOXHelper.LoadCountAsync(nodes[0]);
        return nodes;
    }

    /// <summary>Opens ProgressWindow as the program does and waits until it has closed.</summary>
    internal static async Task<ProgressWindow> RunExport(ExportProgressViewModel viewModel)
    {
        var owner = TestApp.MainWindow;
        owner.Show();
        var window = new ProgressWindow { DataContext = viewModel };
        var closed = window.ShowDialog(owner);
        // The ShowDialog task completes only when the window closes, which the export does at its
        // end or on error.
        await TestApp.WaitFor(() => closed.IsCompleted, seconds: 120);
        return window;
    }

    /// <summary>Messages per folder path in the container that the PST stand-in writes.</summary>
    private static Dictionary<string, int> PstMessageCounts(string pst)
    {
        using var zip = ZipFile.OpenRead(pst);
        // Path.GetDirectoryName gives '\' separators on Windows. Turning them into '/' keeps keys
        // such as "Old/Archive" alike on every OS. The .eml filter leaves out the ".folder"
        // entries.
        return zip.Entries.Where(e => e.Name.EndsWith(".eml")).GroupBy(e => Path.GetDirectoryName(e.FullName)!.Replace('\\', '/'))
            .ToDictionary(g => g.Key, g => g.Count());
    }

    [AvaloniaFact]
    public async Task Pst_OneFileForTheTree_KeepsFoldersAndTrialCap()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].IsChecked = true;
        var destination = MailFixtures.NewFolder();

        // This writes one PST for the whole tree under NordeLix, named after the load type.
        var window = await RunExport(new ExportProgressViewModel(nodes, "Mbox", false, "", destination, false, null, null, "Subject"));

        Assert.Equal(Helpers.Enums.DialogResult.Ok, window.Result);
        var pst = Assert.Single(Directory.GetFiles(Path.Combine(destination, "NordeLix"), "*.pst"));
        Assert.StartsWith("Mbox_", Path.GetFileName(pst));
        var folders = await new PSTDataService().GetEmailFoldersAsync(pst);
        // Only the top-level folders are listed; Archive sits under Old.
        Assert.Equal(new[] { "Inbox", "Old", "Sent" }, folders.Select(f => f.DisplayName).Order());
        // Trial mode writes at most 20 messages a folder: Inbox has 22.
        Assert.Equal(new Dictionary<string, int> { ["Inbox"] = 20, ["Sent"] = 3, ["Old/Archive"] = 2 }, PstMessageCounts(pst));
        Assert.Contains(Directory.GetFiles(Path.Combine(destination, "NordeLix"), "*.log"), log => File.ReadAllText(log).Contains("Export Completed"));
    }

    [AvaloniaFact]
    public async Task Pst_OneFilePerFolder()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].IsChecked = true;
        var destination = MailFixtures.NewFolder();

        // With one file per folder, each PST is named after its folder under NordeLix/Mbox, and
        // nested folders go into subdirectories, as in Old/Archive.pst.
        await RunExport(new ExportProgressViewModel(nodes, "Mbox", true, "pst", destination, false, null, null, "Subject"));

        var folder = Path.Combine(destination, "NordeLix", "Mbox");
        Assert.Equal(new[] { "Inbox.pst", "Old.pst", "Sent.pst" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal(new Dictionary<string, int> { ["Sent"] = 3 }, PstMessageCounts(Path.Combine(folder, "Sent.pst")));
        Assert.Equal(new Dictionary<string, int> { ["Archive"] = 2 }, PstMessageCounts(Path.Combine(folder, "Old", "Archive.pst")));
    }

    [AvaloniaFact]
    public async Task Files_EmlAndMsgNamedByConvention()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        var sent = nodes[0].Nodes.Single(n => n.Name == "Sent");
        sent.IsChecked = true;
        var destination = MailFixtures.NewFolder();

        // The three runs write into the same folder under different naming conventions: 3 Sent
        // messages times 3 runs gives the 9 files checked below.
        await RunExport(new ExportProgressViewModel(nodes, "Mbox", false, "eml", destination, false, null, null, "Subject+Date(YYYY-MM-DD)"));
        await RunExport(new ExportProgressViewModel(nodes, "Mbox", false, "msg", destination, false, null, null, "Date(YYYY-MM-DD)+From+Subject"));
        await RunExport(new ExportProgressViewModel(nodes, "Mbox", false, "eml", destination, false, null, null, "From+Subject+Date(DD-MM-YYYY)"));

        var files = Directory.GetFiles(Path.Combine(destination, "NordeLix", "Mailbox", "Sent")).Select(Path.GetFileName).ToList();
        // Subject comes first here, the date in brackets after it, and the sender in square
        // brackets.
        Assert.Contains("Sent message 0 (2024-01-01).eml", files);
        Assert.Contains("(2024-01-02) [bob@example.org] Sent message 1.msg", files);
        Assert.Contains("[alice@example.com] Sent message 2 (03-01-2024).eml", files);
        Assert.Equal(9, files.Count);

        // This reads back a .msg from the second run. Subject, sender, read flag and attachment
        // must survive the MsgKit write and the MsgReader read.
        await using var msg = File.OpenRead(Path.Combine(destination, "NordeLix", "Mailbox", "Sent", "(2024-01-01) [alice@example.com] Sent message 0.msg"));
        var read = MapiMessage.FromStream(msg);
        Assert.Equal(("Sent message 0", "alice@example.com"), (read.Subject, read.SenderEmailAddress));
        Assert.Equal(MapiMessageFlags.MSGFLAG_READ, read.Flags);
        Assert.Contains("report0.txt", read.ToMailMessage(new MailConversionOptions()).Attachments.Select(a => a.Name));
    }

    [AvaloniaFact]
    public async Task Files_PdfThroughWkhtmltopdf()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].Nodes.Single(n => n.Name == "Sent").IsChecked = true;
        var destination = MailFixtures.NewFolder();

        await RunExport(new ExportProgressViewModel(nodes, "Mbox", false, "pdf", destination, false, null, null, "Subject"));

        var pdfs = Directory.GetFiles(Path.Combine(destination, "NordeLix", "Mailbox", "Sent"), "*.pdf");
        Assert.Equal(3, pdfs.Length);
        // Every file must start with the PDF header.
        Assert.All(pdfs, pdf => Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]));
    }

    [AvaloniaFact]
    public async Task Files_SourceGoneAfterLoadingEndsWithError()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        var sent = nodes[0].Nodes.Single(n => n.Name == "Sent");
        sent.IsChecked = true;
        // The mbox is deleted after the tree has loaded, so loading succeeds and only the export
        // fails. The log then names the missing file.
        File.Delete(sent.File);
        var destination = MailFixtures.NewFolder();
        var viewModel = new ExportProgressViewModel(nodes, "Mbox", false, "eml", destination, false, null, null, "Subject");

        var window = await RunExport(viewModel);

        // A failed export must end with an error result and no longer count as running.
        Assert.Equal((Helpers.Enums.DialogResult.Error, false), (window.Result, viewModel.IsRunning));
        Assert.Contains(Directory.GetFiles(Path.Combine(destination, "NordeLix"), "*.log"), log => File.ReadAllText(log).Contains("Sent.mbox"));
    }

    [AvaloniaFact]
    public async Task Abort_StopsARunningExport()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].Nodes.Single(n => n.Name == "Inbox").IsChecked = true;
        var destination = MailFixtures.NewFolder();
        var owner = TestApp.MainWindow;
        owner.Show();
        var window = new ProgressWindow { DataContext = new ExportProgressViewModel(nodes, "Mbox", false, "pdf", destination, false, null, null, "Subject") };
        var closed = window.ShowDialog(owner);
        var inbox = Path.Combine(destination, "NordeLix", "Mailbox", "Inbox");
        // Abort is clicked only once the first file exists, so it lands in the middle of the
        // export.
        await TestApp.WaitFor(() => Directory.Exists(inbox) && Directory.GetFiles(inbox).Length > 0, seconds: 60);

        window.Click("Abort");
        await TestApp.WaitFor(() => closed.IsCompleted, seconds: 60);

        Assert.Equal(Helpers.Enums.DialogResult.Error, window.Result);
        // At least one file was written, and fewer than the 20 a finished Inbox export gives under
        // the trial cap.
        Assert.InRange(Directory.GetFiles(inbox).Length, 1, 19);
        Assert.Contains(Directory.GetFiles(Path.Combine(destination, "NordeLix"), "*.log"), log => File.ReadAllText(log).Contains("Cancelled By User"));
    }

    [AvaloniaFact]
    public async Task Files_DateFilterKeepsMessagesInRange()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].Nodes.Single(n => n.Name == "Inbox").IsChecked = true;
        var destination = MailFixtures.NewFolder();
        // The range runs from 2024-01-03 00:00 to the last tick of 2024-01-05, so messages dated
        // 3, 4 and 5 January (messages 2, 3 and 4) are kept.
        var start = new DateTimeOffset(2024, 1, 3, 0, 0, 0, TimeSpan.Zero);

        await RunExport(new ExportProgressViewModel(nodes, "Mbox", false, "eml", destination, true, start, start.AddDays(3).AddTicks(-1), "Subject"));

        Assert.Equal(new[] { "Inbox message 2.eml", "Inbox message 3.eml", "Inbox message 4.eml" },
            Directory.GetFiles(Path.Combine(destination, "NordeLix", "Mailbox", "Inbox")).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public async Task ExportWindow_AsksForFolderAndDestinationThenExports()
    {
        var nodes = await LoadTree(MailFixtures.MboxFolder(), "Mbox");
        var owner = TestApp.MainWindow;
        owner.Show();
        var viewModel = new ExportWindowViewModel(nodes, "Mbox");
        var window = new ExportWindow { DataContext = viewModel };
        _ = window.ShowDialog(owner);

        // The checks run in order: a folder must be selected before the destination is asked for.
        Assert.Equal("Please select at least one folder to export.", await TestApp.MessageAfterClick(window, "Export"));
        nodes[0].Nodes.Single(n => n.Name == "Sent").IsChecked = true;
        viewModel.ExportOptionChanged("eml");
        Assert.Equal("Please select a destination folder.", await TestApp.MessageAfterClick(window, "Export"));

        viewModel.DestinationPath = MailFixtures.NewFolder();
        window.Click("Export");
        await TestApp.WaitForDialog<ProgressWindow>(window);
        // The window owns the progress window; once that has closed, the export is done.
        await TestApp.WaitFor(() => !window.OwnedWindows.Any(), seconds: 60);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(viewModel.DestinationPath, "NordeLix", "Mailbox", "Sent")).Length);
        // The ShowDialog task was never awaited, so the window is closed here.
        window.Close();
    }
}
