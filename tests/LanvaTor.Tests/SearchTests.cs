using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanvaTor.Helpers;
using LanvaTor.Models;
using LanvaTor.Services;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using Xunit;

namespace LanvaTor.Tests;

public class SearchTests
{
    /// <summary>
    /// The mbox folder holds 27 messages (22 + 3 + 2). Ticking the root selects every folder for
    /// the search.
    /// </summary>
    private static async Task<SearchMailViewModel> SearchAll(Action<SearchMailViewModel> criteria)
    {
        var nodes = await ExportTests.LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].IsChecked = true;
        var search = new SearchMailViewModel(nodes, "Mbox", new EmailColorMapper());
        criteria(search);
        await search.SearchCommand();
        return search;
    }

    private static IEnumerable<string> Subjects(SearchMailViewModel search) => search.FilteredMessages.Select(m => m.Message.Subject).Order();

    [AvaloniaFact]
    public async Task Search_BySenderSubjectWordsAttachmentAndDates()
    {
        var bySender = await SearchAll(s => s.From = "bob@");
        // Odd i across the three files: 11 in Inbox, 1 in Sent and 1 in Archive, 13 in all.
        Assert.Equal(13, bySender.FilteredMessages.Count);
        Assert.Equal("13 Messages Found.", bySender.ItemsCount);
        Assert.All(bySender.FilteredMessages, m => Assert.Equal("bob@example.org", m.Message.From.Address));
        // Addresses are split on ';' and any one match suffices. The unknown address adds nothing.
        Assert.Equal(13, (await SearchAll(s => s.From = "nobody@example.com; bob@")).FilteredMessages.Count);

        // The subject match ignores case and accepts part of a subject.
        Assert.Equal(new[] { "Sent message 0", "Sent message 1", "Sent message 2" }, Subjects(await SearchAll(s => s.Subject = "sent MESSAGE")));
        // Words are split on ','. One word found is enough, as "nothing" appears in no message.
        Assert.Equal(new[] { "Inbox message 21" }, Subjects(await SearchAll(s => s.HasWords = "word21, nothing")));

        var withAttachments = await SearchAll(s => s.IsHasAttachmentChecked = true);
        // Multiples of 5: Inbox 0, 5, 10, 15 and 20, Sent 0, Archive 0. Subjects sort as text, so
        // 20 precedes 5.
        Assert.Equal(new[] { "Archive message 0", "Inbox message 0", "Inbox message 10", "Inbox message 15", "Inbox message 20", "Inbox message 5", "Sent message 0" }, Subjects(withAttachments));
        Assert.All(withAttachments.FilteredMessages, m => Assert.NotNull(m.Icon));

        var inRange = await SearchAll(s => { s.StartDate = new DateTimeOffset(2024, 1, 2, 0, 0, 0, TimeSpan.Zero); s.EndDate = new DateTimeOffset(2024, 1, 3, 23, 59, 0, TimeSpan.Zero); });
        // Midnight of the second day to 23:59 of the third holds i = 1 and i = 2. Archive has only
        // messages 0 and 1.
        Assert.Equal(new[] { "Archive message 1", "Inbox message 1", "Inbox message 2", "Sent message 1", "Sent message 2" }, Subjects(inRange));

        // A day picked as both start and end keeps that whole day.
        Assert.Equal(new[] { "Inbox message 2", "Sent message 2" }, Subjects(await SearchAll(s => s.StartDate = s.EndDate = new DateTimeOffset(2024, 1, 3, 0, 0, 0, TimeSpan.Zero))));

        // Clearing empties the results and resets the dates.
        inRange.ClearFilterCommand();
        Assert.Empty(inRange.FilteredMessages);
        Assert.Null(inRange.StartDate);
    }

    [AvaloniaFact]
    public async Task SearchWindow_MissingMailboxFileIsReported()
    {
        var nodes = await ExportTests.LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].IsChecked = true;
        // The Sent file is removed after the tree is built, so the search meets a missing file.
        File.Delete(nodes[0].Nodes.Single(n => n.Name == "Sent").File);
        var search = new SearchMailViewModel(nodes, "Mbox", new EmailColorMapper());
        var owner = TestApp.MainWindow;
        owner.Show();
        var window = new SearchMailWindow { DataContext = search };
        // Not awaited: the dialog's task ends only when the window closes, and the test drives the
        // window meanwhile.
        _ = window.ShowDialog(owner);

        Assert.StartsWith("Unable to search: ", await TestApp.MessageAfterClick(window, "Search"));
        Assert.False(search.IsLoading);
        // The count line is still written after the failure.
        Assert.EndsWith(" Messages Found.", search.ItemsCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Search_StopEndsIt()
    {
        var nodes = await ExportTests.LoadTree(MailFixtures.MboxFolder(), "Mbox");
        nodes[0].IsChecked = true;
        var search = new SearchMailViewModel(nodes, "Mbox", new EmailColorMapper());
        var running = search.SearchCommand();
        // Stop is called before the search is awaited. Nothing is listed and the count reads 0.
        search.StopCommand();
        await running;
        Assert.False(search.IsLoading);
        Assert.Empty(search.FilteredMessages);
        Assert.Equal("0 Messages Found.", search.ItemsCount);
    }

    [AvaloniaFact]
    public async Task SearchWindow_PreviewsAndExportsCheckedResults()
    {
        var search = await SearchAll(s => s.Subject = "Sent message");
        var owner = TestApp.MainWindow;
        owner.Show();
        var window = new SearchMailWindow { DataContext = search };
        _ = window.ShowDialog(owner);

        // Search asks for a folder when none is ticked, and searches again once one is.
        search.Nodes[0].IsChecked = false;
        Assert.Equal("Please select at least one folder to search.", await TestApp.MessageAfterClick(window, "Search"));
        // Refusing to search keeps the previous three results.
        Assert.Equal(3, search.FilteredMessages.Count);
        search.Nodes[0].IsChecked = true;
        window.Click("Search");
        await TestApp.WaitFor(() => !search.IsLoading && search.FilteredMessages.Count == 3);

        // Opening a result shows its header, body and attachments.
        var first = search.FilteredMessages.Single(m => m.Message.Subject == "Sent message 0");
        window.FindControl<ListBox>("ResultList")!.SelectedItem = first;
        window.Click("Open");
        var preview = await TestApp.WaitForDialog<MessagePreviewWindow>(window);
        Assert.Equal("Sent message 0", preview.FindControl<SelectableTextBlock>("SubjectText")!.Text);
        Assert.Contains("word0", preview.FindControl<AvaloniaWebView.WebView>("MailBody")!.Text);
        Assert.Equal(new[] { "report0.txt" }, preview.FindControl<ItemsControl>("AttachmentList")!.Items.Cast<Aspose.Email.Attachment>().Select(a => a.Name));
        preview.Close();
        await TestApp.WaitFor(() => !window.OwnedWindows.Any());

        Assert.Equal("Please select at least one message to export.", await TestApp.MessageAfterClick(window, "Export"));

        foreach (var (format, destination) in new[] { ("pst", MailFixtures.NewFolder()), ("eml", MailFixtures.NewFolder()) })
        {
            // Ticks every result again before each export.
            search.SelectAll = true;
            window.Click("Export");
            var export = await TestApp.WaitForDialog<SelectedExportWindow>(window);
            var model = (SelectedExportViewModel)export.DataContext!;
            model.ExportOptionChanged(format);
            Assert.Equal("Please select a destination folder.", await TestApp.MessageAfterClick(export, "Export"));
            model.DestinationPath = destination;
            export.Click("Export");
            // The export window closes when done. The longer timeout covers the export itself.
            await TestApp.WaitFor(() => !window.OwnedWindows.Any(), seconds: 60);

            // Output goes under a fixed subfolder of the destination. A PST export makes one file
            // named "Search Result_" plus a suffix. An EML export makes a "Search Result" folder
            // with one file per message, named by subject.
            var output = Path.Combine(destination, "NordeLix");
            if (format == "pst")
            {
                var pst = Assert.Single(Directory.GetFiles(output, "Search Result_*.pst"));
                Assert.Equal("Search Result", Assert.Single(await new PSTDataService().GetEmailFoldersAsync(pst)).DisplayName);
            }
            else
            {
                Assert.Equal(new[] { "Sent message 0.eml", "Sent message 1.eml", "Sent message 2.eml" },
                    Directory.GetFiles(Path.Combine(output, "Search Result")).Select(Path.GetFileName).Order());
            }
        }
        window.Close();
    }
}
