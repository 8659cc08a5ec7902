using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanvaTor.Models;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using Xunit;

namespace LanvaTor.Tests;

public class MainViewTests
{
    /// <summary>Browse, pick the source in AutoLoadWindow, Next: as a user loads mail.</summary>
    internal static async Task<(MainWindow Window, MainView View, MainViewModel Model)> Load(string loadType, string path)
    {
        var window = (MainWindow)TestApp.MainWindow;
        window.Show();
        var view = (MainView)window.Content!;
        var model = (MainViewModel)view.DataContext!;
        view.Click("Browse");
        var autoLoad = await TestApp.WaitForDialog<AutoLoadWindow>(window);
        var source = (AutoLoadViewModel)autoLoad.DataContext!;
        source.LoadTypeChanged(loadType);
        source.MboxFilePath = path;
        autoLoad.Click("Next");
        // Returns only once the dialog is hidden and the folder counts are in.
        await TestApp.WaitFor(() => !autoLoad.IsVisible && model.HasCountLoaded);
        return (window, view, model);
    }

    [AvaloniaFact]
    public async Task ThunderbirdProfile_ShowsTreeCountsAndPagesInbox()
    {
        var (_, view, model) = await Load("Thunderbird", MailFixtures.ThunderbirdProfile());

        var root = Assert.Single(model.Nodes);
        Assert.Equal("Thunderbird Mailboxes", root.Name);
        // Children are compared after sorting, since the tree's own order is not checked.
        Assert.Equal(new[] { "imap.example.com", "Local Folders" }, root.Nodes.Select(n => n.Name).Order());
        var local = root.Nodes.Single(n => n.Name == "Local Folders");
        var inbox = local.Nodes.Single(n => n.Name == "Inbox");
        var archive = local.Nodes.Single(n => n.Name == "Archive");
        // Tag tells an mbox file from a maildir cur folder.
        Assert.Equal(("mbox", 25), (inbox.Tag, inbox.Count));
        Assert.Equal(("Projects", 3), (inbox.Nodes.Single().Name, inbox.Nodes.Single().Count));
        Assert.Equal(("cur", 4), (archive.Tag, archive.Count));
        Assert.Equal(25, root.Nodes.Single(n => n.Name == "imap.example.com").Nodes.Single().Count);

        // The first account's inbox is selected in the tree and its first page of 20 is listed.
        Assert.Equal("inbox", model.SelectedNode.Name.ToLowerInvariant());
        Assert.Same(model.SelectedNode, view.FindControl<TreeView>("FolderTree")!.SelectedItem);
        // Pages hold 20, so 25 messages list as 20 and then 5 more.
        Assert.Equal(20, model.FilteredMessages.Count);
        Assert.Equal(model.FilteredMessages[0], model.SelectedMessage);
        await model.LoadMoreCommand(null);
        Assert.Equal(25, model.FilteredMessages.Count);
        // Either account's inbox may be the one selected. The subject follows its name, so the
        // last of 25 in file order ends in "message 24".
        Assert.Equal($"{model.SelectedNode.Name} message 24", model.FilteredMessages[^1].Subject);

        // Clicking the maildir folder lists its files.
        view.FindControl<TreeView>("FolderTree")!.SelectedItem = archive;
        // The maildir listing loads after the selection changes, so the test waits for it. File
        // order is not fixed, hence the sort.
        await TestApp.WaitFor(() => model.FilteredMessages.Count == 4);
        Assert.Equal(Enumerable.Range(0, 4).Select(i => $"Archive message {i}"), model.FilteredMessages.Select(m => m.Subject).Order());
        Assert.Same(model.FilteredMessages[0], model.SelectedMessage);
    }

    [AvaloniaFact]
    public async Task MboxFolder_ReadsMessageAttachmentsAndQuickFilters()
    {
        var (window, view, model) = await Load("Mbox", MailFixtures.MboxFolder());

        var root = Assert.Single(model.Nodes);
        Assert.Equal("Mailbox", root.Name);
        Assert.Equal(new[] { "Inbox", "Old", "Sent" }, root.Nodes.Select(n => n.Name).Order());
        Assert.Equal(("Archive", 2), (root.Nodes.Single(n => n.Name == "Old").Nodes.Single().Name, root.Nodes.Single(n => n.Name == "Old").Nodes.Single().Count));
        Assert.Equal("Inbox", model.SelectedNode.Name);
        // Inbox.mbox holds 22: a page of 20, then 2.
        Assert.Equal(20, model.FilteredMessages.Count);
        await model.LoadMoreCommand(null);
        Assert.Equal(22, model.FilteredMessages.Count);

        // The reading pane shows the selected message; its attachment fills the strip.
        await TestApp.WaitFor(() => model.Attachments.Count == 1);
        Assert.Equal("report0.txt", model.Attachments[0].Name);
        var list = view.FindControl<ListBox>("ListView")!;
        list.SelectedItem = model.FilteredMessages[5];
        await TestApp.WaitFor(() => model.Attachments.Count == 1);
        Assert.Equal("report5.txt", model.Attachments[0].Name);
        Assert.Equal("Inbox message 5", view.FindControl<SelectableTextBlock>("SubjectText")!.Text);
        Assert.Contains("word5", view.FindControl<AvaloniaWebView.WebView>("MailBody")!.Text);
        list.SelectedItem = model.FilteredMessages[1];
        await TestApp.WaitFor(() => model.SelectedMessage.Subject == "Inbox message 1");
        // 1 is not a multiple of 5, so the strip empties.
        Assert.Empty(model.Attachments);

        // Text filter, applied after the pause: bob sends the odd messages.
        model.FilterText = "bob@";
        // The filter waits for a pause in typing. The 11 odd messages of 22 match (i = 1, 3, …,
        // 21).
        await TestApp.WaitFor(() => model.FilteredMessages.Count == 11, seconds: 10);
        Assert.All(model.FilteredMessages, m => Assert.Equal("bob@example.org", m.SenderEmail));

        // The attachment filter on top of the text, then clear quick filters empties both and
        // lists the folder's first page again.
        model.IsHasAttachmentsChecked = true;
        await model.FilterAttachment();
        // The odd multiples of 5 below 22 are 5 and 15. The number is the subject's last word.
        Assert.Equal(new[] { 5, 15 }, model.FilteredMessages.Select(m => int.Parse(m.Subject.Split(' ')[^1])));
        var border = view.FindControl<Border>("SearchBorder")!;
        Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(border);
        var quickFilter = (Flyout)Avalonia.Controls.Primitives.FlyoutBase.GetAttachedFlyout(border)!;
        ((Control)quickFilter.Content!).Click("Clear quick filters");
        // Clearing returns to the first page of 20 in file order, not the 22 loaded before.
        await TestApp.WaitFor(() => model.FilteredMessages.Select(m => m.Subject).SequenceEqual(Enumerable.Range(0, 20).Select(i => $"Inbox message {i}")), seconds: 10);
        Assert.Equal(("", false), (model.FilterText, model.IsHasAttachmentsChecked));
    }

    [AvaloniaFact]
    public async Task Maildir_FilesThatFailToParseDoNotRepeatMessagesOnTheNextPage()
    {
        var cur = Directory.CreateDirectory(Path.Combine(MailFixtures.NewFolder(), "cur")).FullName;
        for (var i = 0; i < 20; i++)
        {
            MailFixtures.Message("Maildir", i).WriteTo(Path.Combine(cur, $"{i}.eml"));
            File.WriteAllText(Path.Combine(cur, $"empty{i}.eml"), "");
        }
        // Built without a window: the node tagged cur points straight at the maildir folder.
        var model = new MainViewModel(new LanvaTor.Services.SettingsService()) { LoadType = "Thunderbird", SelectedNode = new TreeNode("Maildir", "cur", cur, "FolderRegular") };

        // The 40 files make two pages of 20, and the empty files yield no message. Each of the 20
        // good subjects must appear exactly once, so skipped files must not pull the second page
        // back onto messages already listed.
        await model.LoadMoreCommand(null);
        await model.LoadMoreCommand(null);

        Assert.Equal(Enumerable.Range(0, 20).Select(i => $"Maildir message {i}").Order(), model.FilteredMessages.Select(m => m.Subject).Order());
    }

    [Fact]
    public void DarkTheme_RecoloursTextButNotDarkBackgrounds()
    {
        // The dark background stays. Text coloured like that background takes the third argument's
        // colour.
        var html = LanvaTor.Helpers.ThemeHelper.ConvertToDarkTheme("<p style=\"background-color: #333333; color: #333333\">x</p>", "#000000", "#ffffff");
        Assert.Contains("background-color: #333333; color: #ffffff", html);
    }

    [AvaloniaFact]
    public async Task Trial_SaveMessageShowsPurchaseNotice()
    {
        var (window, view, model) = await Load("Mbox", MailFixtures.MboxFolder());
        var save = ((MenuFlyout)view.FindControl<Button>("MessageMenuButton")!.Flyout!).Items.OfType<MenuItem>().First(i => (string)i.Header! == "Save");
        save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        var notice = await TestApp.WaitForDialog<MessageBox>(window);
        Assert.Equal("Please purchase a suitable license to use this feature.", notice.FindControl<TextBlock>("MessageText")!.Text);
        notice.Close();
    }

    [AvaloniaFact]
    public async Task AutoLoad_NextWithoutFolderAsksForOne()
    {
        var window = (MainWindow)TestApp.MainWindow;
        window.Show();
        ((MainView)window.Content!).Click("Browse");
        var autoLoad = await TestApp.WaitForDialog<AutoLoadWindow>(window);
        // With no folder chosen, the prompt is owned by the load dialog, not the main window.
        autoLoad.Click("Next");
        var message = await TestApp.WaitForDialog<MessageBox>(autoLoad);
        Assert.Equal("Please select a folder containing Thunderbird profiles.", message.FindControl<TextBlock>("MessageText")!.Text);
        message.Close();
        // The dialog is closed only after its loading flag has dropped.
        await TestApp.WaitFor(() => ((AutoLoadViewModel)autoLoad.DataContext!).IsLoading == false);
        autoLoad.Close();
    }
}
