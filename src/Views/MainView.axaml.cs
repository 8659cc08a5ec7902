/*
 * Code-behind for the main mail-browsing view. It sets the item templates for the folder tree,
 * message list and attachment cards, and sends button, menu and selection events to dialogs, file
 * pickers and the MainViewModel held in DataContext. Choosing a folder resets the view model's
 * paging and filter state and, when the node's Tag is not "cur", opens an mbox reader over the
 * node's file. It then loads a first batch and selects the first message, and choosing a message
 * fills the attachment list. Open, save and print actions stop at a purchase prompt while IsDemo
 * is true. Handlers wrapped in try blocks end quietly on any exception.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage;
using Aspose.Email.Storage.Mbox;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LanvaTor.Helpers;
using LanvaTor.Helpers.Enums;
using LanvaTor.Models;
using LanvaTor.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using TreeksLicensingLibrary2;

namespace LanvaTor.Views;

public partial class MainView : UserControl
{
    public string PSTFilePath { get; set; }
    public DialogResult Result { get; set; }
    /// <summary>
    /// Starts true, so gated actions stay blocked until the Loaded handler copies the hosting
    /// window's value.
    /// </summary>
    public bool IsDemo = true;

    public MainView()
    {
        InitializeComponent();
        // Each folder row comes from BuildFolderItem, and children come from node.Nodes, so the
        // tree recurses through TreeNode.Nodes to any depth.
        FolderTree.ItemTemplate = new FuncTreeDataTemplate<TreeNode>((node, scope) => BuildFolderItem(), node => node.Nodes);
        ListView.ItemTemplate = new FuncDataTemplate<MessageInfo>((message, scope) => BuildMessageRow());
        AttachmentList.ItemTemplate = AttachmentCardTemplate;
        AttachmentList.ItemsPanel = new FuncTemplate<Panel>(BuildItemsPanel);
        // VisualRoot is only set once the control sits in a visual tree, which is why the demo
        // flag is read on Loaded and not in the constructor.
        Loaded += async (s, e) =>
        {
            // The as-cast gives null under any other root type; IsDemo then keeps its default of
            // true.
            var MainWin = VisualRoot as MainWindow;
            if (MainWin != null)
            {
                IsDemo = MainWin.IsDemo;
                if (DataContext is MainViewModel mainViewModel)
                {
                    // The view model gets the same flag so that bindings against it follow the
                    // window's state.
                    mainViewModel.IsDemo = IsDemo;
                }
            }
        };
    }

    private async void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        await FileHelper.OpenUrl("https://www.vendor.example/thunderbird-to-outlook-converter/purchase.php");
    }
    
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // The activation dialog receives the main window's tlli object. An Ok result sets the
        // window's Exit flag first and then closes the window.
        MainWindow mainWindow = (MainWindow)VisualRoot;
        if (mainWindow != null)
        {
            var activateWindow = new ActivateWindow(mainWindow.tlli);
            await activateWindow.ShowDialog(mainWindow);
            if (activateWindow.Result == DialogResult.Ok)
            {
                mainWindow.Exit = true;
                mainWindow.Close();
            }
        }
    }

    private async void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow mainWindow = (MainWindow)VisualRoot;
        if (mainWindow != null)
        {
            AboutWindow activate = new();
            await activate.ShowDialog(mainWindow);
        }

    }
    private void SoftwareGuideButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the web address to the operating system, which opens it in the
            // default browser; any failure to start is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vendor.example/thunderbird-to-outlook-converter/how-it-works.php",
                UseShellExecute = true
            });
        }
        catch (System.Exception)
        {

        }
    }

    
    private async void OfflineActivationButton_Click(object sender, RoutedEventArgs e)
    {
        MainWindow mainWindow = (MainWindow)VisualRoot;
        if (mainWindow != null)
        {
            // Same flow as online activation, except that an Ok result only sets Exit and leaves
            // the window open.
            var activateWindow = new OfflineLicenseWindow(mainWindow.tlli);
            await activateWindow.ShowDialog(mainWindow);
            if (activateWindow.Result == DialogResult.Ok)
            {
                mainWindow.Exit = true;
            }
        }
    }

    private async void TreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var mailViewModel = DataContext as MainViewModel;

        if (mailViewModel != null)
        {
            // Resetting before the new selection is read keeps the previous folder's reader,
            // position, messages and filters from leaking in. Because Mbox is cleared here, a
            // "cur" node ends up with no reader.
            mailViewModel.Mbox = null;
            mailViewModel.LoadIndex = 0;
            mailViewModel.HasMessages = false;
            mailViewModel.Messages.Clear();
            mailViewModel.FilteredMessages.Clear();
            mailViewModel.IsHasAttachmentsChecked = false;
            mailViewModel.FilterText = "";

            // SelectedItem is null when the selection is cleared; the guard below then skips
            // loading and leaves HasMessages false.
            mailViewModel.SelectedNode = (TreeNode)FolderTree.SelectedItem;

            // Only nodes with both a Tag and a File load messages; a node missing either shows an
            // empty list.
            if (mailViewModel.SelectedNode is not null && !string.IsNullOrEmpty(mailViewModel.SelectedNode.Tag) && !string.IsNullOrEmpty(mailViewModel.SelectedNode.File))
            {
                if (mailViewModel.SelectedNode.Tag != "cur")
                {
                    // Opened read-only and handed to the reader, which reads from it on later
                    // loads as well, so it stays open.
                    var stream = new FileStream(mailViewModel.SelectedNode.File, FileMode.Open, FileAccess.Read);

                    mailViewModel.Mbox = MboxStorageReader.CreateReader(stream, new MboxLoadOptions());
                }

                // Awaited so FilteredMessages is filled before the count check below.
                await mailViewModel.LoadMoreCommand(sender);

                mailViewModel.HasMessages = mailViewModel.FilteredMessages.Count > 0;

                if (mailViewModel.HasMessages)
                {
                    // Selecting index 0 shows the first loaded message right away; for example,
                    // with 50 messages loaded, the topmost one becomes SelectedMessage.
                    mailViewModel.SelectedMessage = mailViewModel.FilteredMessages[0];
                }
            }
        }
    }

    private async void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var mailViewModel = DataContext as MainViewModel;
            if (mailViewModel is not null)
            {
                // Cleared before the type check, so selecting a message without attachments, or
                // clearing the selection, leaves an empty attachment list.
                mailViewModel.Attachments.Clear();
                if (ListView.SelectedItem is MessageInfo message)
                {
                    mailViewModel.SelectedMessage = message;

                    if (message.HasAttachment)
                    {
                        // Attachments are fetched by the folder node and the message's EntryId,
                        // and only for messages flagged HasAttachment.
                        var attachments = await MBOXHelper.FetchAttachmentsAsync(mailViewModel.SelectedNode, message.EntryId );
                        // A fetch that ends after another message was selected adds nothing.
                        if (ListView.SelectedItem != message) return;

                        foreach (var item in attachments)
                        {
                            mailViewModel.Attachments.Add(item);
                        }
                    }
                }
            }
        }
        catch (System.Exception)
        {

        }
    }

    private void SearchBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            // Pressing the search border opens the flyout attached to it in markup.
            FlyoutBase.ShowAttachedFlyout(control);
        }
    }

    private async void OpenAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                // In demo mode the user gets a purchase notice and nothing is opened.
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            if (sender is MenuItem menuItem)
            {
                // The menu item's CommandParameter carries the attachment of the card it was
                // opened from.
                if (menuItem.CommandParameter is Aspose.Email.Attachment attachment)
                {
                    var filepath = await FileHelper.SaveAndOpenAttachment(attachment);
                }
            }
        }
        catch (System.Exception)
        {

        }

    }

    private async void SaveAttachment_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            // The storage provider is taken from App.TopLevel rather than from this control's own
            // top level.
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);

            if (sender is MenuItem menuItem)
            {
                var selectedItem = menuItem.CommandParameter;
                
                if (selectedItem is Aspose.Email.Attachment Attachment)
                {
                    // The extension drives the single filter entry. For "report.pdf" it is ".pdf",
                    // giving "PDF File" with pattern "*.pdf". With no extension it is "", giving "
                    // File" and pattern "*".
                    var extension = Path.GetExtension(Attachment.Name);
                    var resultFilePath = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save Attachment",
                        SuggestedFileName = Attachment.Name,
                        DefaultExtension = extension,
                        ShowOverwritePrompt = true,
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType($"{extension.TrimStart('.').ToUpper()} File")
                            {
                                // The attachment's own MIME type is offered alongside the pattern
                                // for pickers that filter by type.
                                Patterns = new[] { $"*{extension}" },
                                MimeTypes = new[] { Attachment.ContentType.MediaType }
                            }
                        }
                    });

                    // A null result means the picker was cancelled, so nothing is written.
                    if (resultFilePath is not null)
                    {
                        // The using declaration disposes the picked file's stream once Save
                        // returns.
                        using var stream = await resultFilePath.OpenWriteAsync();
                        Attachment.Save(stream);
                    }
                }
            }
        }
        catch (System.Exception)
        {

        }
    }

    private async void SaveMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);


            if (sender is MenuItem menuItem)
            {
                var selectedItem = menuItem.CommandParameter;
                if (selectedItem is MessageInfo messageInfo)
                {
                    var subject = messageInfo.Subject;
                    // An empty or null subject becomes "(no subject)" and skips the cleanup in the
                    // else branch.
                    if (subject is null or "")
                    {
                        subject = "(no subject)";
                    }
                    else
                    {
                        // Splitting on invalid file-name characters and joining with "_" replaces
                        // each one; "Q1/Q2 plan" becomes "Q1_Q2 plan". The invalid set depends on
                        // the operating system.
                        subject = string.Join("_", subject.Split(Path.GetInvalidFileNameChars()));
                    }

                    // Caps the suggested name at 25 characters; a 40-character subject keeps its
                    // first 25, and "(no subject)" stays whole at 12.
                    var fileName = subject.Length > 25 ? subject.Substring(0, 25) : subject;

                    var extension = ".eml";

                    // These filter entries only guide the picker. The output format is later
                    // chosen from the extension of the file actually picked, not from the selected
                    // entry.
                    var filePath = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save Message",
                        SuggestedFileName = fileName,
                        DefaultExtension = ".eml",
                        ShowOverwritePrompt = true,
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType($"{extension.TrimStart('.').ToUpper()} Format")
                            {
                                Patterns = new[] { $"*{extension}" }
                            },
                            new FilePickerFileType("PDF Format")
                            {
                                Patterns = new[] { $"*.pdf" }
                            },
                            new FilePickerFileType("EMLX Format")
                            {
                                Patterns = new[] { $"*.emlx" }
                            },
                             new FilePickerFileType("MSG Format")
                            {
                                Patterns = new[] { $"*.msg" }
                            },
                             new FilePickerFileType("HTML Format")
                            {
                                Patterns = new[] { $"*.html" }
                            },
                             new FilePickerFileType("MHTML Format")
                            {
                                Patterns = new[] { $"*.mhtml" }
                            },
                             new FilePickerFileType("Outlook Template Format"){
                                Patterns = new[] { $"*.oft" }
                            }
                        }
                    });

                    if (filePath is not null)
                    {
                        var mailViewModel = DataContext as MainViewModel;
                        if (mailViewModel is not null)
                        {
                            // The full message is fetched only after a target file is picked, so a
                            // cancelled picker costs no fetch.
                            var message = await MBOXHelper.FetchMessageAsync(mailViewModel.SelectedNode, messageInfo.EntryId );

                            // The target stream is opened once, and every branch below writes into
                            // it.
                            using var stream = await filePath.OpenWriteAsync();
                            {
                                // The extension is lowercased, so "Mail.PDF" selects "pdf". An
                                // empty or unknown extension falls through to the EML default.
                                var ext = Path.GetExtension(filePath.Name).TrimStart('.').ToLowerInvariant();
                                switch (ext)
                                {
                                    case "pdf":
                                        // The PDF helper writes to a path, so the PDF is built in
                                        // a temp file named with a fresh GUID, which keeps
                                        // concurrent saves apart, and then copied into the picked
                                        // stream.
                                        var tempPdf = Path.Combine(Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.pdf");
                                        try
                                        {
                                            // ConfigureAwait(false) lets the rest of this branch
                                            // run off the UI thread; it only touches files and
                                            // streams.
                                            await PdfHelper.SaveAsPdfAsync(message, tempPdf).ConfigureAwait(false);
                                            using (var pdfStream = new FileStream(tempPdf, FileMode.Open, FileAccess.Read, FileShare.Read))
                                            {
                                                await pdfStream.CopyToAsync(stream).ConfigureAwait(false);
                                                await stream.FlushAsync().ConfigureAwait(false);
                                            }
                                        }
                                        finally
                                        {
                                            // The finally block removes the temp file even when
                                            // conversion or copying fails, and any error while
                                            // deleting it is ignored.
                                            try { if (File.Exists(tempPdf)) File.Delete(tempPdf); } catch { }
                                        }
                                        break;

                                    case "emlx":
                                        message.Save(stream, SaveOptions.DefaultEmlx);
                                        break;

                                    case "msg":
                                        message.Save(stream, SaveOptions.DefaultMsgUnicode);
                                        break;

                                    case "html":
                                        var htmlOptions = new HtmlSaveOptions
                                        {
                                            ResourceRenderingMode = (ResourceRenderingMode)2,
                                            HtmlFormatOptions = (HtmlFormatOptions)119
                                        };

                                        message.Save(stream, htmlOptions);
                                        break;

                                    case "mhtml":
                                        // MHTML output keeps the message's original date and
                                        // includes its attachments.
                                        var mhtmlOptions = new MhtSaveOptions
                                        {
                                            MhtFormatOptions = (MhtFormatOptions)4517,
                                            PreserveOriginalDate = true,
                                            SaveAttachments = true
                                        };

                                        message.Save(stream, mhtmlOptions);
                                        break;

                                    case "oft":
                                        message.Save(stream, SaveOptions.DefaultOft);
                                        break;

                                    default:
                                        // Covers "eml" as well as any extension not listed above.
                                        message.Save(stream, SaveOptions.DefaultEml);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception)
        {

        }
    }

    private async void PrintMessage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDemo)
            {
                await MessageBox.ShowAsync(this.GetVisualRoot() as Window, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                return;
            }
            var mailViewModel = DataContext as MainViewModel;
            if (mailViewModel is not null)
            {
                // Each print gets its own random name in the temp folder, so earlier printouts are
                // not overwritten.
                var tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".html");
                if (sender is MenuItem menuItem)
                {
                    if (menuItem.CommandParameter is MessageInfo messageInfo)
                    {
                        var message = await MBOXHelper.FetchMessageAsync(mailViewModel.SelectedNode, messageInfo.EntryId );

                        // A message that cannot be fetched ends the handler before any file is
                        // written or opened.
                        if (message is null)
                        {
                            return;
                        }

                        // The HTML is saved to the temp path so that it can be opened by path
                        // below.
                        message.Save(tempFilePath, SaveOptions.DefaultHtml);
                        // The page opens in the system's viewer, where it can be printed.
                        await FileHelper.OpenUrl(tempFilePath);
                    }
                }
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Clearing filters reloads the current folder from the start with a new reader; the button's
    /// ClearFiltersCommand then empties FilterText. Unlike a folder change, Messages are kept.
    /// </summary>
    private async void ClearQuickFiltersButton_Click(object? sender, RoutedEventArgs e)
    {
        var mailViewModel = DataContext as MainViewModel;

        if (mailViewModel != null)
        {
            // Unlike a folder change, Mbox is not reset here. A "cur" node keeps the value that
            // the folder change left, which was null.
            mailViewModel.IsHasAttachmentsChecked = false;
            mailViewModel.LoadIndex = 0;
            mailViewModel.FilteredMessages.Clear();

            if (mailViewModel.SelectedNode is not null && !string.IsNullOrEmpty(mailViewModel.SelectedNode.Tag) && !string.IsNullOrEmpty(mailViewModel.SelectedNode.File))
            {
                if (mailViewModel.SelectedNode.Tag != "cur")
                {
                    var stream = new FileStream(mailViewModel.SelectedNode.File, FileMode.Open, FileAccess.Read);

                    mailViewModel.Mbox = MboxStorageReader.CreateReader(stream, new MboxLoadOptions());
                }

                // A null sender is passed because the load is not tied to a control here.
                await mailViewModel.LoadMoreCommand(null);

                mailViewModel.HasMessages = mailViewModel.FilteredMessages.Count > 0;

                if (mailViewModel.HasMessages)
                {
                    mailViewModel.SelectedMessage = mailViewModel.FilteredMessages[0];
                }
            }
        }
    }

    private async void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var mailViewModel = DataContext as MainViewModel;
        if (mailViewModel is not null)
        {
            // The browse dialog receives the same MainViewModel instance, so any changes it makes
            // show up in this view directly.
            var browseWindow = new AutoLoadWindow(mailViewModel);
            MainWindow? mainWindow = (MainWindow)VisualRoot!;
            await browseWindow.ShowDialog(mainWindow);
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var dataContext = DataContext;
        var mailViewModel = dataContext as MainViewModel;

        if (mailViewModel != null)
        {
            // With no folders loaded, the user is pointed to browse and the browse dialog opens.
            // The handler then returns, so the export dialog does not follow and the user has to
            // press Export again.
            if(mailViewModel.Nodes.Count <= 0)
            {
                await MessageBox.ShowAsync((Window)VisualRoot!, "Please click on browse button to select folder(s).", "Message", false, "OK");
                var browseWindow = new AutoLoadWindow(mailViewModel);
                MainWindow? mainWindow = (MainWindow)VisualRoot!;
                await browseWindow.ShowDialog(mainWindow);
                return;
            }

            // The export dialog works on the same node collection and load type as the main view.
            var data = new ExportWindowViewModel(mailViewModel.Nodes, mailViewModel.LoadType);

            var mapiExportWindow = new ExportWindow()
            {
                DataContext = data
            };
            await mapiExportWindow.ShowDialog((Window)VisualRoot!);
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        var dataContext = DataContext;
        var mailViewModel = dataContext as MainViewModel;

        if (mailViewModel != null)
        {
            // Same guard as export: with no folders loaded, the browse dialog is shown and the
            // search does not open.
            if(mailViewModel.Nodes.Count <= 0)
            {
                await MessageBox.ShowAsync((Window)VisualRoot!, "Please click on browse button to select folder(s).", "Message", false, "OK");
                var browseWindow = new AutoLoadWindow(mailViewModel);
                MainWindow? mainWindow = (MainWindow)VisualRoot!;
                await browseWindow.ShowDialog(mainWindow);
                return;
            }

            var searchWindow = new SearchMailWindow();

            // Search receives the nodes, the load type and the view model's ColorMapper, so its
            // results can use the same mapping as the main list.
            var data = new SearchMailViewModel(mailViewModel.Nodes, mailViewModel.LoadType, mailViewModel.ColorMapper);

            searchWindow.DataContext = data;

            await searchWindow.ShowDialog((Window)VisualRoot!);
        }
    }
}
