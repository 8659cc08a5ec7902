/*
 * Runs one mail export while this window is shown, choosing on open between a list of
 * search-result messages and the checked nodes of a folder tree whose sources are maildir "cur"
 * directories or MBOX files. Tree nodes become message files, PST files, or folders and messages
 * in a live mailbox reached through the view model's Exchange client. Search results become files
 * or one PST. A single CancellationTokenSource, made when the export starts, is shared by every
 * path and cancelled by the buttons. Progress reaches the view model through the UI dispatcher,
 * every step appends to one log file, and the window closes itself at the end.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanvaTor.Helpers.Enums;
using LanvaTor.Models;
using LanvaTor.ViewModels;
using Avalonia.Threading;
using LanvaTor.Helpers;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Storage.Mbox;
using LanvaTor.Views;
using static LanvaTor.Views.MessageBox;
namespace LanvaTor;
public partial class ProgressWindow : Window
{
    /// <summary>
    /// Set by ExportDataAsync or ExportSelectedDataAsync before any export method runs. Every
    /// writer in this class opens the file anew in append mode and disposes it at once, so each
    /// line is flushed before the next step. Two runs that get the same name share one file.
    /// </summary>
    private string LogFilePath;
    /// <summary>
    /// Created afresh at the start of each entry method, and cancelled by the two button handlers.
    /// The folder and search exports receive its token as a parameter, while the live-mailbox
    /// walkers read cts.Token directly, so all of them stop on the same cancel.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Set to Ok when the chosen export returns normally, and to Error after a cancellation or an
    /// exception that reaches the entry method; nothing else in this class assigns it.
    /// </summary>
    public DialogResult Result { get; set; }
    /// <summary>
    /// Holds the full exception text, stack trace included, only when a run ends with a failure
    /// other than cancellation; a cancelled run leaves it as it was.
    /// </summary>
    public string Error { get; set; }
    /// <summary>
    /// One instance made together with this window and shown modally from ExportToOfficeExchange
    /// when the archive root folder cannot be obtained; that branch then uploads nothing.
    /// </summary>
    private readonly InPlaceArchiveWindow InPA = new InPlaceArchiveWindow();
    public ProgressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Asks for confirmation before aborting. A confirmed abort only signals the shared token and
    /// updates the status text; the running export stops at its next cancellation check, and its
    /// entry method then logs the cancel and closes the window, so this handler never closes it
    /// itself.
    /// </summary>
    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        var result = await MessageBox.ShowAsync(VisualRoot as Window, "Are you sure you want to abort the export process?", "Message",true,"Yes");

        // Only an Ok result aborts; any other answer leaves the export running untouched.
        if (result == MessageBoxResult.Ok)
        {
            cts.Cancel();
            // The status text and IsCancelled flag are set only when the window is bound to an
            // ExportProgressViewModel; the cancel itself does not depend on that.
            if (this.DataContext is ExportProgressViewModel vm)
            {
                vm.ExportCompleted = "Aborting...";
                vm.IsCancelled = true;
            }
        }
    }

    /// <summary>
    /// Starts a window move for the pointer press on this border, so the window can be dragged from
    /// it.
    /// </summary>
    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
    /// <summary>
    /// Picks the export once the window is shown. If the DataContext is not an
    /// ExportProgressViewModel, nothing starts and the window stays open. Being async void, it
    /// hands control back to the event loop at the first await while the export keeps running.
    /// </summary>
    private async void Window_Opened(object sender, EventArgs e)
    {
        if (this.DataContext is ExportProgressViewModel vm)
        {
            // A non-empty Messages list wins even when tree nodes are also checked, so the
            // search-result export runs and the tree is ignored.
            if (vm.Messages.Count > 0)
            {

                await ExportSelectedDataAsync(vm);
            }
            else
            {

                await ExportDataAsync(vm);
            }
        }
    }
    /// <summary>
    /// Runs the folder-tree export end to end. It creates the token source, prepares the "NordeLix"
    /// output folder and log file, dispatches on ExportFormat, then logs the outcome, records
    /// Result and closes the window. Cancellation and every other exception are caught here, so the
    /// window closes after a success, a cancel or a failure alike.
    /// </summary>
    private async Task ExportDataAsync(ExportProgressViewModel viewModel)
    {
        try
        {
            cts = new();

            // A live-mailbox upload writes no export files, but the log still needs a folder, so
            // the destination is set to the desktop before the log path is built.
            if (viewModel.ExportFormat == "liveserver")
            {
                viewModel.DestinationPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            var NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // the same NordeLix folder.
            Directory.CreateDirectory(NordeLixDir);
            // The name carries only the local time of day, with colons and slashes removed. In an
            // en-US culture, 2:05:09 PM gives "logs (20509 PM ).log", so two runs whose time text
            // matches, on any day, append to one file.
            LogFilePath = NordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " ).log";

            // Marks the view model busy before any long work; it is cleared after the catch blocks
            // below.
            viewModel.IsRunning = true;

            // "pst" and "liveserver" are matched ignoring case here; every other format value goes
            // to StartExport, which writes one file per message.
            if (string.Equals(viewModel.ExportFormat, "pst", StringComparison.OrdinalIgnoreCase))
            {
                await ExportPstFile(NordeLixDir, viewModel, cts.Token);
            }
            else if (string.Equals(viewModel.ExportFormat, "liveserver", StringComparison.OrdinalIgnoreCase))
            {
                await ExportToOfficeExchange(viewModel);
            }
            else
            {
                await StartExport(NordeLixDir, viewModel, cts.Token);
            }

            // Reached only when the chosen export returned normally. ExportPstFile and the
            // live-mailbox walkers log many per-folder failures themselves and return, so a run
            // with such failures can still be logged here as completed.
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now.ToString() + ":: [ Export Completed! ]");
            }
            Result = DialogResult.Ok;
        }
        catch (OperationCanceledException)
        {
            // A cancel from either button arrives here once the running method throws at a
            // cancellation check. It is logged and reported as Error, without filling the Error
            // text.
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now.ToString() + ":: [ Cancelled By User! ]");
            }
            Result = DialogResult.Error;
        }
        catch (Exception ex)
        {
            // Any other exception ends the whole run: its full text goes to Error, and only its
            // message goes to the log line, whose file part is left blank.
            Error = ex.ToString();
            Result = DialogResult.Error;
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  File : , Error : " + ex.Message);
            }
        }
        // Runs after the try completes or after either catch finishes, so the busy flag is cleared
        // and the window closes in all three outcomes. The awaits above resume on the UI thread's
        // synchronization context, so Close is called from that thread.
        viewModel.IsRunning = false;
        Close();
    }

    /// <summary>
    /// Writes one file per message for the file formats. Each top-level node that is checked, or
    /// has a checked descendant, gets a folder named after its source, and each qualifying child
    /// goes to ExportMessagesFromFolder, which recurses further. Cancellation is checked between
    /// child folders here and between messages inside the folder export.
    /// </summary>
    private async Task StartExport(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
    {
        using (var writer = new StreamWriter(LogFilePath, true))
        {
            await writer.WriteLineAsync(DateTime.Now.ToString() + ":: [ Export Format:" + viewModel.ExportFormat + " ]");
        }

        // For PDF, the log records whether PdfHelper found its rendering engine and the detected
        // path, before any message is converted; the export goes on either way.
        if (string.Equals(viewModel.ExportFormat, "pdf", StringComparison.OrdinalIgnoreCase))
        {
            // The using declaration keeps this writer open until the end of the if block, after
            // the availability check has run.
            using var writer = new StreamWriter(LogFilePath, true);
            bool availableInstance;
            availableInstance = PdfHelper.IsWkhtmltopdfAvailable(out var detectedPath);
            await writer.WriteLineAsync($"{DateTime.Now}:: [ PDF Engine: wkhtmltopdf, Available: {availableInstance}, Path: {detectedPath} ]");
        }
        // IsNodeChecked admits a node whose own box is clear when any descendant is checked, so a
        // partly selected source still gets its folder.
        foreach (var folder in viewModel.Nodes.Where(n => IsNodeChecked(n)))
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                // The log names the source by its file name with extension, while the output
                // folder below also drops the extension.
                await writer.WriteLineAsync(DateTime.Now.ToString() + ":: [ Starting Export For:" + Path.GetFileName(folder.Name) + " ]");
            }

            viewModel.ExportCompleted = "Processing: " + folder.Name;
            // The folder name drops both the directory and the extension: a node named
            // "/mail/Inbox.mbox" exports into NordeLix/Inbox.
            var filePath = Path.Combine(NordeLixDir, Path.GetFileNameWithoutExtension(folder.Name));
            Directory.CreateDirectory(filePath);

            //Export Messages.
            foreach (TreeNode subfolder in folder.Nodes)
            {
                // Thrown before each child folder, so a cancel is seen even between folders that
                // hold no messages.
                token.ThrowIfCancellationRequested();
                if (IsNodeChecked(subfolder))
                {
                    await ExportMessagesFromFolder(subfolder, filePath, viewModel, token);
                }
            }
        }
    }

    /// <summary>
    /// Exports one tree node and its checked descendants as files under filePath. The node's own
    /// directory is created before its checkbox is tested, so an unchecked node with checked
    /// descendants still appears as an empty directory that keeps the tree shape. Its messages are
    /// read and written on a pool thread, and the children are exported afterwards, each into this
    /// node's directory.
    /// </summary>
    private async Task ExportMessagesFromFolder(TreeNode node, string filePath, ExportProgressViewModel viewModel, CancellationToken token)
    {
        if (!IsNodeChecked(node))
            return;

        int failed = 0;
        int count = 0;
        var exportFolder = Path.Combine(filePath, node.Name);
        Directory.CreateDirectory(exportFolder);

        // Only a node whose own box is checked has its messages exported; a node reached only
        // through a checked descendant goes straight to the recursion below.
        if (node.IsChecked)
        {
            viewModel.ExportCompleted = "Processing: " + node.Name;

            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync($"{DateTime.Now}:: [ Exporting: {node.Name} ]");
            }

            // Reading and writing run on a thread-pool thread so the window stays responsive.
            // Every view-model change inside is sent back through Dispatcher.UIThread and awaited,
            // which keeps the updates in message order.
            await Task.Run(async () =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    // In trial mode the bar's maximum is capped at 20 to match the limit below: a
                    // node counting 150 messages gives 20, one counting 7 gives 7.
                    viewModel.ProgressMaximum = (App.IsDemo && node.Count >= 20) ? 20 : node.Count;
                }, DispatcherPriority.Background);

                await foreach (var message in GetMessagesAsync(node))
                {
                    // count grows only after a successful write, so date-filtered and failed
                    // messages do not use up the 20 trial messages.
                    if (App.IsDemo && count >= 20) break;

                    // This check sits outside the try below, so a cancel leaves the loop and the
                    // Task.Run and reaches the entry method. A cancellation raised inside
                    // ExportMessage instead lands in the catch as a failed item, and this check
                    // then ends the loop at the next message.
                    token.ThrowIfCancellationRequested();

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = node.Name + "/" + message.Subject;
                    }, DispatcherPriority.Background);

                    if (viewModel.IsDateFilterChecked)
                    {
                        // DeliveryTime converts to a DateTimeOffset with the local offset unless
                        // its Kind is Utc, and the comparison keeps the time of day. Both bounds
                        // are inclusive and both must be present: with the filter on and EndDate
                        // unset, the test fails for every message and the whole folder is skipped.
                        var eMessageDate = (DateTimeOffset)message.DeliveryTime;
                        if (!(viewModel.StartDate.HasValue && viewModel.StartDate.Value <= eMessageDate
                              && viewModel.EndDate.HasValue && eMessageDate <= viewModel.EndDate.Value))
                        {
                            continue;
                        }
                    }

                    try
                    {
                        // ExportMessage builds the file name from NamingConvention and saves in
                        // ExportFormat; a name clash is resolved there by numbering, so earlier
                        // files are not overwritten.
                        await ExportMessage(message, exportFolder, viewModel.ExportFormat, viewModel.NamingConvention, token);
                        count++;
                        // The bar advances only on success, so with skipped or failed messages it
                        // can end below its maximum.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                        // A failed message is counted and logged with the full exception, stack
                        // trace included, and the loop goes on with the next one.
                        failed++;
                        using (var writer = new StreamWriter(LogFilePath, true))
                        {
                            await writer.WriteLineAsync($"{DateTime.Now}:: Export failed. Format={viewModel.ExportFormat}, Folder={node.Name}, Subject={message.Subject}, Error={ex}");
                        }
                    }
                }
            });

            // The per-folder summary is written once the pool-thread work has finished, with the
            // totals gathered in the loop.
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync($"{DateTime.Now}:: Folder : {node.Name}, Items: Exported Successfuly: {count}, Failed: {failed}");
            }
        }

        // Children are visited only when they or a descendant are checked, and their directories
        // nest inside this node's directory.
        foreach (var subfolder in node.Nodes)
        {
            if (IsNodeChecked(subfolder))
            {
                await ExportMessagesFromFolder(subfolder, exportFolder, viewModel, token);
            }
        }
    }
    /// <summary>
    /// Streams a node's messages one at a time as MapiMessage, so the caller handles each before
    /// the next is read. The node's Tag picks the reader: "cur" reads every file in the directory
    /// named by File, "mbox" reads the MBOX file named by File in order, and any other tag yields
    /// nothing. Each parse runs through Task.Run to keep the blocking work off the caller's thread.
    /// </summary>
    async IAsyncEnumerable<MapiMessage> GetMessagesAsync(TreeNode node)
    {
        if (node.Tag.ToString() == "cur")
        {
            // Files come in whatever order the file system enumerates them, and each file is
            // treated as one message.
            foreach (var file in new DirectoryInfo(node.File).EnumerateFiles())
            {
                var fileResult = await Task.Run(() => MapiMessage.FromMailMessage(MailMessage.Load(file.FullName)));
                yield return fileResult;
            }
            // Ends the sequence so a "cur" node never also reaches the MBOX branch.
            yield break;
        }

        // Load MBOX file
        if (node.Tag.ToString() == "mbox")
        {
            // The file stream stays open across yields and is disposed when the sequence ends or
            // the consumer stops early, because await foreach disposes the enumerator.
            using (var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read))
            {
                var mboxReader = new MboxrdStorageReader(fileStream, false);

                MailMessage message;
                // ReadNextMessage returns null after the last message, which ends the loop; an
                // empty file therefore yields nothing.
                while ((message = await Task.Run(() => mboxReader.ReadNextMessage())) != null)
                {
                    // The conversion also runs on a pool thread, and its awaited result is yielded
                    // before the next read starts.
                    yield return await Task.Run(() => MapiMessage.FromMailMessage(message));
                }
            }
        }
    }
    /// <summary>
    /// Builds PST output for each top-level node that is checked or has a checked descendant. With
    /// IsSeparatePSTChecked every chosen child folder becomes its own PST in a directory named
    /// after the source file plus LoadType; otherwise all chosen child folders of a node go into
    /// one new PST. Failures other than cancellation are logged per top-level node and the loop
    /// moves on, so they never reach ExportDataAsync.
    /// </summary>
    private async Task ExportPstFile(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
    {
        using (var writer = new StreamWriter(LogFilePath, true))
        {
            await writer.WriteLineAsync(DateTime.Now.ToString() + ":: [ Export Format:" + viewModel.ExportFormat + " ]");
        }

        foreach (var folder in viewModel.Nodes)
        {
            if (IsNodeChecked(folder))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Resets the bar's maximum between sources; the folder exports set it again
                    // for each folder they read.
                    viewModel.ProgressMaximum = 0;
                }, DispatcherPriority.Background);
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now.ToString() + ":: [ Starting Export For:" + Path.GetFileName(folder.Name) + " ]");
                }
                try
                {
                    if (viewModel.IsSeparatePSTChecked)
                    {
                        foreach (TreeNode subfolder in folder.Nodes)
                        {
                            // Checked before each child folder so a cancel stops the run between
                            // folders; the exception is caught below and raised again.
                            if (token.IsCancellationRequested)
                            {
                                token.ThrowIfCancellationRequested();
                            }
                            if (IsNodeChecked(subfolder))
                            {
                                // For example, File "/data/Archive.mbox" with LoadType "Mbox"
                                // gives the directory NordeLix/ArchiveMbox, where each chosen
                                // child folder becomes its own .pst file.
                                var exportFolder = Path.Combine(NordeLixDir, Path.GetFileNameWithoutExtension(folder.File) + viewModel.LoadType);
                                Directory.CreateDirectory(exportFolder);
                                await ExportMessagesForSeparateFolder(subfolder, exportFolder, viewModel, token);
                            }
                        }
                    }
                    else
                    {
                        // The yyMMdd_HHmmss stamp separates this PST from earlier runs:
                        // "/data/Archive.mbox" with LoadType "Mbox" becomes "ArchiveMbox_"
                        // followed by the stamp and ".pst". FileMode.Create replaces any file
                        // already at that path.
                        var exportFile = DateTime.Now.ToString("yyMMdd_HHmmss");
                        var exportPath = Path.Combine(NordeLixDir, Path.GetFileNameWithoutExtension(folder.File) + viewModel.LoadType + "_" + exportFile + ".pst");
                        // FileShare.None keeps other processes from opening the file while it is
                        // written. The stacked usings dispose the PST before its stream, so the
                        // storage is closed while the stream is still open.
                        using (var dstStream = new FileStream(exportPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        using (var dstPST = PersonalStorage.Create(dstStream, FileFormatVersion.Unicode))
                        {
                            foreach (TreeNode subfolder in folder.Nodes)
                            {
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }
                                if (IsNodeChecked(subfolder))
                                {
                                    // All chosen child folders share this one PST; the FolderInfo
                                    // overload nests each under the PST root, so the PST mirrors
                                    // the source tree.
                                    await ExportMessagesFromFolder(subfolder, dstPST.RootFolder, viewModel, token);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Raises a fresh cancellation exception only when this run's token was
                    // cancelled, which the entry method logs as a user cancel; a cancellation
                    // exception from elsewhere, with the token untouched, is dropped and the next
                    // top-level node goes on.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    // Any other failure ends only this top-level node; it is logged together with
                    // the source file, and the loop continues with the next node.
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now.ToString() + "::  File : " + folder.File + ", Error : " + ex.Message);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Writes one PST per tree node, named after the node, under parentFolder. The file, and a
    /// folder of the same name inside it, are created before the node's own checkbox is tested, so
    /// a node selected only through its descendants gets a PST with an empty folder. Children
    /// become separate PSTs in a directory named after this node, written while this node's PST is
    /// still open.
    /// </summary>
    private async Task ExportMessagesForSeparateFolder(TreeNode node, string parentFolder, ExportProgressViewModel viewModel, CancellationToken token)
    {
        if (!IsNodeChecked(node))
            return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            viewModel.ExportCompleted = "Processing: " + node.Name;
        }, DispatcherPriority.Background);
        // For example, node "Inbox" under NordeLix/ArchiveMbox gives
        // NordeLix/ArchiveMbox/Inbox.pst, and its child "Work" then goes to
        // NordeLix/ArchiveMbox/Inbox/Work.pst.
        string filePath = Path.Combine(parentFolder, node.Name + ".pst");

        int msgCount = 0;
        int skipped = 0;
        int failed = 0;

        using (var dstStream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        using (var dstPST = PersonalStorage.Create(dstStream, FileFormatVersion.Unicode))
        {
            // The lookup lets an existing folder of this name be reused; when it returns null,
            // AddSubFolder makes one under the PST root.
            Aspose.Email.Storage.Pst.FolderInfo folderInfo = dstPST.RootFolder.GetSubFolder(node.Name);
            if (folderInfo == null)
            {
                folderInfo = dstPST.RootFolder.AddSubFolder(node.Name);
            }

            // Message loading and PST writes run on a pool thread, and view-model changes go back
            // through the dispatcher. The recursion into children also runs inside this task,
            // within the usings, so this node's PST stays open until all its descendants are done.
            await Task.Run(async () =>
            {
                if (node.IsChecked)
                {
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync($"{DateTime.Now}:: [ Exporting: {node.Name} ]");
                    }

                    // -------- CUR BRANCH (Files) --------
                    if (node.Tag.ToString() == "cur")
                    {
                        var directory = new DirectoryInfo(node.File);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Trial mode caps the bar at 20, matching the loop's limit: 150 files
                            // give 20, and 7 files give 7.
                            viewModel.ProgressMaximum = (App.IsDemo && node.Count >= 20) ? 20 : node.Count;
                        }, DispatcherPriority.Background);
                        foreach (var file in directory.EnumerateFiles())
                        {
                            // msgCount counts only messages added to the PST, so date-skipped and
                            // failed files do not use up the 20 trial messages.
                            if (App.IsDemo && msgCount >= 20) break;
                            try
                            {
                                // The cancel thrown here is caught by the first catch below and
                                // rethrown, so it is not counted as a failure and it leaves both
                                // the Task.Run and this method.
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }

                                var message = MailMessage.Load(file.FullName);

                                bool isDateWithinRange = true;

                                if (viewModel.IsDateFilterChecked)
                                {
                                    if (viewModel.StartDate.HasValue && viewModel.EndDate.HasValue)
                                    {
                                        // Calendar dates are compared with both ends inclusive, so
                                        // the time of day on either side is ignored. The filter
                                        // applies only when both bounds are set; with one of them
                                        // missing, every message passes.
                                        isDateWithinRange = message.Date.Date >= viewModel.StartDate.Value.Date && message.Date.Date <= viewModel.EndDate.Value.Date;
                                    }
                                }

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = node.Name + "/" + message.Subject;
                                }, DispatcherPriority.Background);

                                if (isDateWithinRange)
                                {
                                    folderInfo.AddMessage(MapiMessage.FromMailMessage(message));
                                    msgCount++;
                                }
                                else
                                {
                                    skipped++;
                                }

                                // The bar advances for skipped messages too, since each examined
                                // file counts as progress.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrown so cancellation escapes; the general catch below would
                                // otherwise count it as a failed message.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A file that cannot be loaded or added is counted and logged with
                                // the error message only, and the loop moves on to the next file.
                                failed++;
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync($"{DateTime.Now} :: Message: {ex.Message}");
                                }
                            }
                        }
                    }

                    // -------- MBOX BRANCH --------
                    if (node.Tag.ToString() == "mbox")
                    {
                        // The file stream belongs to this block and closes when the MBOX branch
                        // ends.
                        using var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read);
                        var mboxReader = new MboxrdStorageReader(fileStream, false);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressMaximum = (App.IsDemo && node.Count >= 20) ? 20 : node.Count;
                        }, DispatcherPriority.Background);

                        // The first message is read before the loop, and later reads happen at the
                        // end of each pass or in the catch, so the reader moves forward after a
                        // success and after a failure alike.
                        var message = mboxReader.ReadNextMessage();
                        while (message != null)
                        {
                            // As in the file branch, only messages added to the PST count toward
                            // the 20 trial messages.
                            if (App.IsDemo && msgCount >= 20) break;
                            try
                            {
                                if (token.IsCancellationRequested)
                                {
                                    token.ThrowIfCancellationRequested();
                                }

                                bool isDateWithinRange = true;

                                if (viewModel.IsDateFilterChecked)
                                {
                                    if (viewModel.StartDate.HasValue && viewModel.EndDate.HasValue)
                                    {
                                        // Here the message's date at midnight is compared with the
                                        // full bound values, time of day included. With the same
                                        // offset, EndDate at midnight of day D lets a message sent
                                        // at 15:00 on D pass, because it becomes D 00:00;
                                        // StartDate at 09:00 on D rejects that message. A missing
                                        // bound lets every message pass.
                                        isDateWithinRange = (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value;
                                    }
                                }

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = node.Name + "/" + message.Subject;
                                }, DispatcherPriority.Background);

                                if (isDateWithinRange)
                                {
                                    folderInfo.AddMessage(MapiMessage.FromMailMessage(message));
                                    msgCount++;
                                }
                                else
                                {
                                    skipped++;
                                }
                                // The next message is read before the bar advances, so a failed
                                // read lands in the catch below, which tries one more read to move
                                // past it.
                                message = mboxReader.ReadNextMessage();

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync($"{DateTime.Now} :: Message: {ex.Message}");
                                }
                                message = mboxReader.ReadNextMessage();
                            }
                        }
                    }

                    // Rewrites skipped as whatever the folder count leaves after successes: with
                    // Count 50, msgCount 30, skipped 5 and failed 3, skipped becomes 5 + (50 - 35)
                    // = 20. Failed items, and messages not reached because of the trial limit, are
                    // therefore also reported as skipped.
                    skipped = skipped + (node.Count - (msgCount + skipped));

                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + node.Name + ", Items: Exported Successfuly = " + msgCount + ", Skipped = " + skipped + ", Failed = " + failed);
                    }
                }

                // The child directory, named after this node, is created whenever the node has
                // children, even if none of them is checked.
                if (node.Nodes.Count > 0)
                {
                    var path = Path.Combine(parentFolder, node.Name);
                    Directory.CreateDirectory(path);
                    foreach (var subfolder in node.Nodes)
                    {
                        if (IsNodeChecked(subfolder))
                        {
                            await ExportMessagesForSeparateFolder(subfolder, path, viewModel, token);
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Adds one tree node's messages to a folder of the same name under dstFolder in a shared PST,
    /// then recurses with that folder as the new parent, so the PST mirrors the source tree. The
    /// folder is found or made before the node's own checkbox is tested, so nodes selected only
    /// through descendants appear as empty folders. The whole walk, children included, runs on a
    /// pool thread.
    /// </summary>
    private async Task ExportMessagesFromFolder(TreeNode node, Aspose.Email.Storage.Pst.FolderInfo dstFolder, ExportProgressViewModel viewModel, CancellationToken token)
    {
        if (!IsNodeChecked(node))
            return;

        int msgCount = 0;
        int skipped = 0;
        int failed = 0;

        await Task.Run(async () =>
        {
            // Reusing an existing folder of the same name merges two sibling nodes with equal
            // names into one PST folder.
            Aspose.Email.Storage.Pst.FolderInfo folderInfo = dstFolder.GetSubFolder(node.Name);
            if (folderInfo == null)
            {
                folderInfo = dstFolder.AddSubFolder(node.Name);
            }

            // Only a node whose own box is checked contributes messages; any other node just
            // passes its folder down to the children.
            if (node.IsChecked)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ExportCompleted = "Processing: " + node.Name;
                }, DispatcherPriority.Background);

                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync($"{DateTime.Now}:: [ Exporting: {node.Name} ]");
                }

                // ==== CUR (files) ====
                if (node.Tag.ToString() == "cur")
                {
                    var directory = new DirectoryInfo(node.File);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Trial mode caps the bar at 20; otherwise the node's Count is the
                        // maximum, as in the separate-PST export.
                        viewModel.ProgressMaximum = (App.IsDemo && node.Count >= 20) ? 20 : node.Count;
                    }, DispatcherPriority.Background);
                    foreach (var file in directory.EnumerateFiles())
                    {
                        // Only messages added to the PST count toward the trial limit of 20.
                        if (App.IsDemo && msgCount >= 20) break;
                        try
                        {
                            if (token.IsCancellationRequested)
                            {
                                token.ThrowIfCancellationRequested();
                            }

                            var message = MailMessage.Load(file.FullName);

                            bool isDateWithinRange = true;
                            if (viewModel.IsDateFilterChecked)
                            {
                                if (viewModel.StartDate.HasValue && viewModel.EndDate.HasValue)
                                {
                                    // Same date test as in the separate-PST export: calendar
                                    // dates, both ends inclusive, applied only when both bounds
                                    // are set.
                                    isDateWithinRange = message.Date.Date >= viewModel.StartDate.Value.Date && message.Date.Date <= viewModel.EndDate.Value.Date;
                                }
                            }

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = node.Name + "/" + message.Subject;
                            }, DispatcherPriority.Background);

                            if (isDateWithinRange)
                            {
                                // Each loaded message is converted to MAPI form before it is added
                                // to the PST folder.
                                folderInfo.AddMessage(MapiMessage.FromMailMessage(message));
                                msgCount++;
                            }
                            else
                            {
                                skipped++;
                            }

                            // Progress counts every examined file, whether added or skipped.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background);
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrown so a cancel leaves the pool-thread task instead of being
                            // counted as a failure.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // A failed file is counted and logged by its error message, and the
                            // loop goes on with the next file.
                            failed++;
                            using (var writer = new StreamWriter(LogFilePath, true))
                            {
                                await writer.WriteLineAsync($"{DateTime.Now} :: Message: {ex.Message}");
                            }
                        }
                    }
                }

                // ==== MBOX ====
                if (node.Tag.ToString() == "mbox")
                {
                    // The MBOX stream closes when this branch ends, before the children are
                    // visited.
                    using var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read);
                    var mboxReader = new MboxrdStorageReader(fileStream, false);

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressMaximum = (App.IsDemo && node.Count >= 20) ? 20 : node.Count;
                    }, DispatcherPriority.Background);

                    // Reading ahead of the loop, and again at the end of each pass, lets the catch
                    // below advance past a message that failed.
                    var message = mboxReader.ReadNextMessage();
                    while (message != null)
                    {
                        if (App.IsDemo && msgCount >= 20) break;
                        try
                        {
                            if (token.IsCancellationRequested)
                            {
                                token.ThrowIfCancellationRequested();
                            }

                            bool isDateWithinRange = true;
                            if (viewModel.IsDateFilterChecked)
                            {
                                if (viewModel.StartDate.HasValue && viewModel.EndDate.HasValue)
                                {
                                    // Midnight of the message's date is compared with the full
                                    // bound values, as in the separate-PST MBOX branch.
                                    isDateWithinRange = (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value;
                                }
                            }

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = node.Name + "/" + message.Subject;
                            }, DispatcherPriority.Background);

                            if (isDateWithinRange)
                            {
                                folderInfo.AddMessage(MapiMessage.FromMailMessage(message));
                                msgCount++;
                            }
                            else
                            {
                                skipped++;
                            }
                            // The next message is read before the bar moves, so a failed read is
                            // handled by the catch, which reads once more.
                            message = mboxReader.ReadNextMessage();

                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (var writer = new StreamWriter(LogFilePath, true))
                            {
                                await writer.WriteLineAsync($"{DateTime.Now} :: Message: {ex.Message}");
                            }
                            message = mboxReader.ReadNextMessage();
                        }
                    }
                }

                // Folds failures and unread messages into skipped, which ends as Count minus
                // msgCount: Count 40 with 25 added gives 15.
                skipped = skipped + (node.Count - (msgCount + skipped));

                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + node.Name + ", Items: Exported Successfuly = " + msgCount + ", Skipped = " + skipped + ", Failed = " + failed);
                }
            }

            // Children nest under this node's PST folder, whether or not this node's own messages
            // were exported.
            if (node.Nodes.Count > 0)
            {
                foreach (var subfolder in node.Nodes)
                {
                    if (IsNodeChecked(subfolder))
                    {
                        await ExportMessagesFromFolder(subfolder, folderInfo, viewModel, token);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Uploads the checked children of the first root node to the mailbox through viewModel.Client.
    /// IsPrimaryChecked picks the primary mailbox, otherwise its archive; a non-empty ArchiveName
    /// names a folder that is found or created first and receives the whole tree. LoadType then
    /// picks the walker matching how node names and sources are stored. The walkers log their own
    /// failures; errors from the folder lookups here propagate to ExportDataAsync, except the
    /// archive-not-found case.
    /// </summary>
    public async Task ExportToOfficeExchange(ExportProgressViewModel viewModel)
    {
        if (viewModel.IsPrimaryChecked)
        {
            if (string.IsNullOrEmpty(viewModel.ArchiveName))
            {
                try
                {
                    // Without an ArchiveName the primary walkers are used, which map well-known
                    // folder names at the mailbox root onto the mailbox's own folders.
                    switch (viewModel.LoadType)
                    {
                        case "Mbox":
                            // Only the children of the first top-level node are walked; other
                            // top-level nodes are not uploaded by this method.
                            foreach (var folder in viewModel.Nodes[0].Nodes)
                            {
                                if (IsNodeChecked(folder))
                                {
                                    // The root folder's information is fetched again for each
                                    // checked child, so every child starts from the mailbox root.
                                    await ExportMessagesOfficePrimary(folder, viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.RootUri), viewModel);
                                }
                            }
                            break;
                        case "Thunderbird":
                            foreach (var folder in viewModel.Nodes[0].Nodes)
                            {
                                if (IsNodeChecked(folder))
                                {
                                    await ExportTMessagesOfficePrimary(folder, viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.RootUri), viewModel);
                                }
                            }
                            break;
                        default:
                            foreach (var folder in viewModel.Nodes[0].Nodes)
                            {
                                if (IsNodeChecked(folder))
                                {
                                    await ExportAMessagesOfficePrimary(folder, viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.RootUri), viewModel);
                                }
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    // Rethrowing with a bare throw keeps the original stack, so the failure
                    // reaches ExportDataAsync as if it were not caught here.
                    throw;
                }
            }
            else
            {
                try
                {
                    // The new instance is replaced by FolderExists through its out parameter; when
                    // the folder is missing, CreateFolder supplies it.
                    var folder = new ExchangeFolderInfo();
                    if (!viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, viewModel.ArchiveName, out folder))
                    {
                        folder = viewModel.Client.CreateFolder(viewModel.Client.MailboxInfo.RootUri, viewModel.ArchiveName);
                    }
                    // With a named folder the archive walkers are used even in the primary
                    // mailbox, so no well-known folder mapping happens inside it.
                    switch (viewModel.LoadType)
                    {
                        case "Mbox":
                            foreach (var Node in viewModel.Nodes[0].Nodes)
                            {
                                if (IsNodeChecked(Node))
                                {
                                    await ExportMessagesOfficeArchive(Node, folder, viewModel);
                                }
                            }
                            break;
                        case "Thunderbird":
                            foreach (var Node in viewModel.Nodes[0].Nodes)
                            {
                                if (IsNodeChecked(Node))
                                {
                                    await ExportTMessagesOfficeArchive(Node, folder, viewModel);
                                }
                            }
                            break;
                        default:
                            foreach (var Node in viewModel.Nodes[0].Nodes)
                            {
                                if (IsNodeChecked(Node))
                                {
                                    await ExportAMessagesOfficeArchive(Node, folder, viewModel);
                                }
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        else
        {
            if (string.IsNullOrEmpty(viewModel.ArchiveName))
            {
                try
                {
                    // The archive root is looked up by its well-known folder name. When the lookup
                    // returns null, InPA is shown instead of uploading; a lookup that throws is
                    // handled by the catch below.
                    var Folder = viewModel.Client.GetFolderInfo("archivemsgfolderroot");
                    if (Folder != null)
                    {
                        switch (viewModel.LoadType)
                        {
                            case "Mbox":
                                foreach (var Node in viewModel.Nodes[0].Nodes)
                                {
                                    if (IsNodeChecked(Node))
                                    {
                                        await ExportMessagesOfficeArchive(Node, Folder, viewModel);
                                    }
                                }
                                break;
                            case "Thunderbird":
                                foreach (var Node in viewModel.Nodes[0].Nodes)
                                {
                                    if (IsNodeChecked(Node))
                                    {
                                        await ExportTMessagesOfficeArchive(Node, Folder, viewModel);
                                    }
                                }
                                break;
                            default:
                                foreach (var Node in viewModel.Nodes[0].Nodes)
                                {
                                    if (IsNodeChecked(Node))
                                    {
                                        await ExportAMessagesOfficeArchive(Node, Folder, viewModel);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        // After the dialog closes, the method returns normally, so ExportDataAsync
                        // logs the run as completed although nothing was uploaded.
                        await InPA.ShowDialog(this);
                    }
                }
                catch (Exception ex)
                {
                    // Only this exact server message, with CRLF line breaks, opens the archive
                    // window. Any other failure ends the upload and is logged as an error.
                    if (ex.Message == "Cannot get folder information\r\nErrorFolderNotFound\r\nThe specified folder could not be found in the store.")
                    {
                        await InPA.ShowDialog(this);
                    }
                    else throw;
                }
            }
            else
            {
                try
                {
                    // The named folder is placed under the archive root, found or created there,
                    // and receives the whole tree.
                    var archiveroot = viewModel.Client.GetFolderInfo("archivemsgfolderroot");
                    var folder = new ExchangeFolderInfo();
                    if (archiveroot != null)
                    {
                        if (!viewModel.Client.FolderExists(archiveroot.Uri, viewModel.ArchiveName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(archiveroot.Uri, viewModel.ArchiveName);
                        }

                        switch (viewModel.LoadType)
                        {
                            case "Mbox":
                                foreach (var Node in viewModel.Nodes[0].Nodes)
                                {
                                    if (IsNodeChecked(Node))
                                    {
                                        await ExportMessagesOfficeArchive(Node, folder, viewModel);
                                    }
                                }
                                break;
                            case "Thunderbird":
                                foreach (var Node in viewModel.Nodes[0].Nodes)
                                {
                                    if (IsNodeChecked(Node))
                                    {
                                        await ExportTMessagesOfficeArchive(Node, folder, viewModel);
                                    }
                                }
                                break;
                            default:
                                foreach (var Node in viewModel.Nodes[0].Nodes)
                                {
                                    if (IsNodeChecked(Node))
                                    {
                                        await ExportAMessagesOfficeArchive(Node, folder, viewModel);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        await InPA.ShowDialog(this);
                    }
                }
                catch (Exception ex)
                {
                    // Same exact-message test as in the branch above: only that error opens InPA,
                    // and any other one is rethrown.
                    if (ex.Message == "Cannot get folder information\r\nErrorFolderNotFound\r\nThe specified folder could not be found in the store.")
                    {
                        await InPA.ShowDialog(this);
                    }
                    else throw;
                }
            }
        }
    }

    /// <summary>
    /// Walks MBOX nodes, where Name holds the folder's name and File the source path. It maps
    /// well-known folder names to the mailbox's own folders only at the root and creates or reuses
    /// ordinary folders elsewhere.
    /// </summary>
    private async Task ExportMessagesOfficePrimary(TreeNode Node, ExchangeFolderInfo Parent, ExportProgressViewModel viewModel)
    {
        try
        {
            int index = 1;
            // Folder names come from the node's name without any extension. For example, the
            // folder "Inbox" of "Inbox.mbox" stays "Inbox".
            var NodeName = Path.GetFileNameWithoutExtension(Node.Name);
            // This test also passes for a node whose own box is clear when a descendant is
            // checked; such a node still gets its folder, and for an MBOX node its messages are
            // uploaded.
            if (IsNodeChecked(Node))
            {
                ExchangeFolderInfo folder = new ExchangeFolderInfo();
                // For example, Name "Sent.mbox" directly under the root becomes "Sent", matches
                // "sent", and uses the mailbox's Sent Items folder, while a node named "Sent
                // Items" matches no case and becomes an ordinary folder. A "Sent" one level deeper
                // is found or created by name under its parent.
                switch (NodeName.ToLower())
                {
                    case "inbox":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.InboxUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "drafts":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DraftsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "outbox":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.OutboxUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "sent":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.SentItemsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "junk e-mail":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.JunkeMailsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "trash":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DeletedItemsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    default:
                        // When the parent has no Uri, the folder is found or created under the
                        // mailbox root instead.
                        if (Parent.Uri == null)
                        {
                            if (!viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(viewModel.Client.MailboxInfo.RootUri, NodeName);
                            }
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                }

                // Logged as created even when an existing or well-known folder was reused.
                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                }

                // Only MBOX nodes carry messages here; nodes with other tags just resolve a folder
                // and pass it down to their children.
                if (Node.Tag.ToString() == "mbox")
                {
                    using var fileStream = new FileStream(Node.File, FileMode.Open, FileAccess.Read);
                    var mboxReader = new MboxrdStorageReader(fileStream, false);

                    // Convert.ToInt32 throws if Count is out of int range, and the outer catch
                    // then logs the error and ends this node.
                    var count = Convert.ToInt32(Node.Count);

                    // Resets the bar for this folder before reading, and is awaited so the reset
                    // lands before the first increment.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        // The trial uploads at most 20 messages a folder, so its bar stops at 20.
                        viewModel.ProgressMaximum = (App.IsDemo && count > 20) ? 20 : count;
                        viewModel.ExportCompleted = "[ Exporting : MBOX into  ] " + index.ToString();
                    });
                    // Counts appended messages only; it drives the trial limit and the index shown
                    // in error lines.
                    int MessageCount = 0;
                    var message = mboxReader.ReadNextMessage();
                    while (message != null)
                    {
                        // Checked before each message through the shared source, so a cancel stops
                        // the upload between messages; the catch at the end of this method
                        // rethrows it.
                        cts.Token.ThrowIfCancellationRequested();
                        if (App.IsDemo && MessageCount >= 20) break;
                        // A message passes when the filter is off, or when both bounds are set and
                        // its date at midnight lies between them inclusively. With the filter on
                        // and a bound missing, every message is skipped. Skipped messages are
                        // neither counted nor shown.
                        if (!viewModel.IsDateFilterChecked
                            || (viewModel.StartDate.HasValue && (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value &&
                                viewModel.EndDate.HasValue && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value))
                        {
                            try
                            {
                                // AppendMessage stores the message in the target folder and
                                // returns an id, which is used below to set the read state.
                                string messageId = viewModel.Client.AppendMessage(folder.Uri, message);

                                using (MemoryStream s = new MemoryStream())
                                {
                                    // The message is written as MSG into memory and read back as a
                                    // MapiMessage only to reach its MAPI flags.
                                    message.Save(s, SaveOptions.DefaultMsg);
                                    s.Position = 0;
                                    var appendMessage = MapiMessage.FromStream(s);
                                    // Value 1 is the MAPI read flag: Flags 0x9 gives 0x9 & 1 = 1,
                                    // so the appended copy is marked read, while Flags 0x8 gives 0
                                    // and the copy keeps the state the server gave it.
                                    if (((long)appendMessage.Flags & 1) == 1)
                                    {
                                        viewModel.Client.SetReadFlag(messageId, true);
                                    }
                                }

                                MessageCount++;
                                // Awaited so the closure reads message before the loop assigns the
                                // next one to the same variable.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue += 1;
                                    viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                });
                            }
                            catch (Exception ex)
                            {
                                // A failed upload is logged with the number of successes so far as
                                // its index, and the loop moves on to the next message.
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                        // A failed read is retried once, which moves past the bad item. A second
                        // failure leaves the loop and ends this folder through the outer catch, which
                        // logs it.
                        try
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                        catch (Exception)
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                    }
                    index++;
                    // Zeroes the bar once the folder is done, before the children's uploads begin.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                    });
                }

                // Children go under the folder just resolved, so the children of a mapped
                // well-known folder land inside the mailbox's own folder.
                if (Node.Nodes.Count > 0)
                {
                    foreach (var folder1 in Node.Nodes)
                    {
                        if (IsNodeChecked(folder1))
                        {
                            await ExportMessagesOfficePrimary(folder1, folder, viewModel);
                        }
                    }
                }
            }
            else if (Node.Nodes.Count > 0)
            {
                foreach (var folder1 in Node.Nodes)
                {
                    if (IsNodeChecked(folder1))
                    {
                        await ExportMessagesOfficePrimary(folder1, Parent, viewModel);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes up through every level of the recursion to the entry method.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error ends this node, including its remaining messages and its children,
            // and is logged; the caller goes on with the next sibling.
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + Node.Name + ", Error : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Walks Thunderbird trees, where display text carries a count and File holds the path. Plain
    /// folder nodes with children become containers; mbox and maildir nodes upload their messages
    /// and then their children.
    /// </summary>
    async private Task ExportTMessagesOfficePrimary(TreeNode Node, ExchangeFolderInfo Parent, ExportProgressViewModel viewModel)
    {
        try
        {
            int index = 1;
            // Shared by the maildir and MBOX branches; the MBOX branch resets it before its own
            // loop.
            int MessageCount = 0;
            // The display text ends in a count, so the name is the text before the first "(" with
            // trailing spaces trimmed: "Inbox (12)" becomes "Inbox". A name that itself holds "("
            // is cut there as well.
            var NodeName = Node.Text.Split('(')[0].TrimEnd();
            // Passes when the node itself or any node below it is checked.
            if (IsNodeChecked(Node))
            {
                var folder = new ExchangeFolderInfo();
                // Only plain folders are containers: a maildir ("cur") folder also has children on
                // disk, and its own messages are uploaded below like an mbox file's.
                if (Node.HasChildren && Node.Tag.ToString() == "folder")
                {
                    // An existing container folder is reused, so a repeated upload goes into it.
                    if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                    {
                        // CreateFolder makes the container under the parent only when no folder of
                        // that name exists there.
                        folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                    }
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                    }
                    // Each child call tests its own selection, so unchecked children return
                    // without touching the mailbox.
                    if (Node.Nodes.Count > 0)
                    {
                        foreach (var folderNode in Node.Nodes)
                        {
                            await ExportTMessagesOfficePrimary(folderNode, folder, viewModel);
                        }
                    }
                }
                else
                {
                    // Leaf nodes use the same well-known mapping as the MBOX walker: at the
                    // mailbox root, inbox, drafts, outbox, sent, junk e-mail and trash go to the
                    // mailbox's own folders, and any other name is found or created by name.
                    folder = new ExchangeFolderInfo();
                    switch (NodeName.ToLower())
                    {
                        case "inbox":
                            if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                            {
                                folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.InboxUri);
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                        case "drafts":
                            if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                            {
                                folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DraftsUri);
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                        case "outbox":
                            if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                            {
                                folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.OutboxUri);
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                        case "sent":
                            if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                            {
                                folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.SentItemsUri);
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                        case "junk e-mail":
                            if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                            {
                                folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.JunkeMailsUri);
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                        case "trash":
                            if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                            {
                                folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DeletedItemsUri);
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                        default:
                            if (Parent.Uri == null)
                            {
                                if (!viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, NodeName, out folder))
                                {
                                    folder = viewModel.Client.CreateFolder(viewModel.Client.MailboxInfo.RootUri, NodeName);
                                }
                            }
                            else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                            }
                            break;
                    }

                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                    }
                    // A maildir node uploads every file in its directory, each file loaded as one
                    // message.
                    if (Node.Tag.ToString() == "cur")
                    {
                        var directory = new DirectoryInfo(Node.File);
                        // Starts as an empty message so the error line below can read a Subject
                        // even when the first Load fails; after an earlier success it still holds
                        // that previous message.
                        MailMessage message = new MailMessage();
                        foreach (var file in directory.EnumerateFiles())
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            try
                            {
                                message = MailMessage.Load(file.FullName);
                                // The message is appended as loaded; its read state is then copied
                                // through the MSG round trip below.
                                string messageId = viewModel.Client.AppendMessage(folder.Uri, message);

                                using (MemoryStream s = new MemoryStream())
                                {
                                    message.Save(s, SaveOptions.DefaultMsg);
                                    s.Position = 0;
                                    var appendMessage = MapiMessage.FromStream(s);
                                    if (((long)appendMessage.Flags & 1) == 1)
                                    {
                                        viewModel.Client.SetReadFlag(messageId, true);
                                    }
                                }

                                MessageCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // This branch does not set ProgressMaximum, so the guard stops
                                    // the bar at whatever maximum an earlier folder left.
                                    if (viewModel.ProgressValue < viewModel.ProgressMaximum)
                                    {
                                        viewModel.ProgressValue += 1;
                                    }
                                    viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                });
                            }
                            catch (Exception ex)
                            {
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                    }

                    // An MBOX leaf follows the same per-message steps as the other walkers: cancel
                    // check, trial limit of 20 appended messages, date filter, append, then read
                    // flag.
                    if (Node.Tag.ToString() == "mbox")
                    {
                        using var fileStream = new FileStream(Node.File, FileMode.Open, FileAccess.Read);
                        var mboxReader = new MboxrdStorageReader(fileStream, false);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            // The bar's maximum is the node's Count, or 20 in trial mode when
                            // Count exceeds 20.
                            viewModel.ProgressMaximum = (App.IsDemo && Node.Count > 20) ? 20 : Node.Count;
                            viewModel.ExportCompleted = "[ Exporting : MBOX into  ] " + index.ToString();
                        });
                        // Reset here, so the count and the trial limit start fresh for this file.
                        MessageCount = 0;
                        var message = mboxReader.ReadNextMessage();
                        while (message != null)
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            if (App.IsDemo && MessageCount >= 20) break;
                            if (!viewModel.IsDateFilterChecked
                                || (viewModel.StartDate.HasValue && (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value &&
                                    viewModel.EndDate.HasValue && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value))
                            {
                                try
                                {
                                    string messageId = viewModel.Client.AppendMessage(folder.Uri, message);
                                    using (MemoryStream s = new MemoryStream())
                                    {
                                        message.Save(s, SaveOptions.DefaultMsg);
                                        s.Position = 0;
                                        var appendMessage = MapiMessage.FromStream(s);
                                        if (((long)appendMessage.Flags & 1) == 1)
                                        {
                                            viewModel.Client.SetReadFlag(messageId, true);
                                        }
                                    }

                                    MessageCount++;
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        if (viewModel.ProgressValue < viewModel.ProgressMaximum)
                                        {
                                            viewModel.ProgressValue += 1;
                                        }
                                        viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                    });
                                }
                                catch (Exception ex)
                                {
                                    using (var writer = new StreamWriter(LogFilePath, true))
                                    {
                                        await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                    }
                                }
                            }
                            try
                            {
                                message = mboxReader.ReadNextMessage();
                            }
                            catch (Exception)
                            {
                                message = mboxReader.ReadNextMessage();
                            }
                        }
                        index++;
                        // Children of an MBOX leaf go under its mailbox folder, after its own
                        // messages have been uploaded.
                        if (Node.Nodes.Count > 0)
                        {
                            foreach (var folderNode in Node.Nodes)
                            {
                                await ExportTMessagesOfficePrimary(folderNode, folder, viewModel);
                            }
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged through every level to the entry method.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the node's Name and ends this node together with
            // its children.
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + Node.Name + ", Error : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Walker for load types other than "Mbox" and "Thunderbird". It works like
    /// ExportMessagesOfficePrimary, mapping well-known names at the mailbox root and uploading only
    /// MBOX nodes, but takes the folder name from the display text before "(" instead of from Name.
    /// </summary>
    async private Task ExportAMessagesOfficePrimary(TreeNode Node, ExchangeFolderInfo Parent, ExportProgressViewModel viewModel)
    {
        try
        {
            int index = 1;
            // For example, "Junk E-mail (3)" gives "Junk E-mail", which lowercases to the "junk
            // e-mail" case.
            var NodeName = Node.Text.Split('(')[0].TrimEnd();
            var lowercaseNodeName = NodeName.ToLower();
            // A node selected only through a descendant passes this test too and gets its folder.
            if (IsNodeChecked(Node))
            {
                var folder = new ExchangeFolderInfo();
                switch (lowercaseNodeName)
                {
                    case "inbox":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.InboxUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "drafts":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DraftsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "outbox":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.OutboxUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "sent":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.SentItemsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "junk e-mail":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.JunkeMailsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    case "trash":
                        if (Parent.Uri == viewModel.Client.MailboxInfo.RootUri)
                        {
                            folder = viewModel.Client.GetFolderInfo(viewModel.Client.MailboxInfo.DeletedItemsUri);
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                    default:
                        // Without a parent Uri, the folder is resolved under the mailbox root.
                        if (Parent.Uri == null)
                        {
                            if (!viewModel.Client.FolderExists(viewModel.Client.MailboxInfo.RootUri, NodeName, out folder))
                            {
                                folder = viewModel.Client.CreateFolder(viewModel.Client.MailboxInfo.RootUri, NodeName);
                            }
                        }
                        else if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out folder))
                        {
                            folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                        }
                        break;
                }

                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                }

                // Only MBOX nodes upload messages; other nodes just provide a folder for their
                // children.
                if (Node.Tag.ToString() == "mbox")
                {
                    using var fileStream = new FileStream(Node.File, FileMode.Open, FileAccess.Read);
                    var mboxReader = new MboxrdStorageReader(fileStream, false);

                    // Same conversion and trial cap as in the MBOX walker; a Count outside int
                    // range throws and ends this node through the outer catch.
                    var count = Convert.ToInt32(Node.Count);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        viewModel.ProgressMaximum = (App.IsDemo && count > 20) ? 20 : count;
                        viewModel.ExportCompleted = "[ Exporting : MBOX into  ] " + index.ToString();
                    });
                    int MessageCount = 0;
                    var message = mboxReader.ReadNextMessage();
                    while (message != null)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        if (App.IsDemo && MessageCount >= 20) break;
                        // Same inclusive date test: both bounds needed, and the message's date
                        // taken at midnight.
                        if (!viewModel.IsDateFilterChecked
                            || (viewModel.StartDate.HasValue && (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value &&
                                viewModel.EndDate.HasValue && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value))
                        {
                            try
                            {
                                string messageId = viewModel.Client.AppendMessage(folder.Uri, message);
                                using (MemoryStream s = new MemoryStream())
                                {
                                    message.Save(s, SaveOptions.DefaultMsg);
                                    s.Position = 0;
                                    // The round-tripped MSG's flags decide the read state; only
                                    // when the read bit is set is the stored copy flagged read.
                                    var appendMessage = MapiMessage.FromStream(s);
                                    if (((long)appendMessage.Flags & 1) == 1)
                                    {
                                        viewModel.Client.SetReadFlag(messageId, true);
                                    }
                                }

                                MessageCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The bar advances once per appended message and is zeroed
                                    // after the folder.
                                    viewModel.ProgressValue += 1;
                                    viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                });
                            }
                            catch (Exception ex)
                            {
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                        try
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                        catch (Exception)
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                    }
                    index++;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                    });
                }
                // Checked children nest under the folder resolved for this node.
                if (Node.Nodes.Count > 0)
                {
                    foreach (var folderNode in Node.Nodes)
                    {
                        if (IsNodeChecked(folderNode))
                        {
                            await ExportAMessagesOfficePrimary(folderNode, folder, viewModel);
                        }
                    }
                }
            }
            else if (Node.Nodes.Count > 0)
            {
                foreach (var folderNode in Node.Nodes)
                {
                    if (IsNodeChecked(folderNode))
                    {
                        await ExportAMessagesOfficePrimary(folderNode, Parent, viewModel);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + Node.Name + ", Error : " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Archive-side walker for MBOX trees. Every node, at any depth, is found or created by its
    /// Name without extension under Parent, with no well-known mapping, and MBOX nodes upload their
    /// messages into it before the checked children are walked.
    /// </summary>
    async private Task ExportMessagesOfficeArchive(TreeNode Node, ExchangeFolderInfo Parent, ExportProgressViewModel viewModel)
    {
        try
        {

            int index = 1;
            var NodeName = Path.GetFileNameWithoutExtension(Node.Name);
            var Folder = new ExchangeFolderInfo();
            if (IsNodeChecked(Node))
            {
                // A missing folder is created; an existing one of the same name is reused, so a
                // repeated upload adds to it.
                if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out Folder))
                {
                    Folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                }

                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                }

                if (Node.Tag.ToString() == "mbox")
                {
                    using var fileStream = new FileStream(Node.File, FileMode.Open, FileAccess.Read);
                    var mboxReader = new MboxrdStorageReader(fileStream, false);
                    // The bar's maximum is Count, capped at 20 in trial mode.
                    var count = Convert.ToInt32(Node.Count);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        viewModel.ProgressMaximum = (App.IsDemo && count > 20) ? 20 : count;
                        viewModel.ExportCompleted = "[ Exporting : MBOX into  ] " + index.ToString();
                    });
                    int MessageCount = 0;
                    var message = mboxReader.ReadNextMessage();
                    while (message != null)
                    {
                        // Cancellation is read from the shared source before each message.
                        cts.Token.ThrowIfCancellationRequested();
                        if (App.IsDemo && MessageCount >= 20) break;
                        // Messages pass when the filter is off, or when both bounds are set and
                        // the message's date at midnight lies inclusively between them.
                        if (!viewModel.IsDateFilterChecked
                            || (viewModel.StartDate.HasValue && (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value &&
                                viewModel.EndDate.HasValue && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value))
                        {
                            try
                            {
                                string messageId = viewModel.Client.AppendMessage(Folder.Uri, message);
                                using (MemoryStream s = new MemoryStream())
                                {
                                    message.Save(s, SaveOptions.DefaultMsg);
                                    s.Position = 0;
                                    var appendMessage = MapiMessage.FromStream(s);
                                    if (((long)appendMessage.Flags & 1) == 1)
                                    {
                                        viewModel.Client.SetReadFlag(messageId, true);
                                    }
                                }

                                MessageCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The guard stops the bar at its maximum when more messages
                                    // are appended than Count gave.
                                    if (viewModel.ProgressValue < viewModel.ProgressMaximum)
                                    {
                                        viewModel.ProgressValue += 1;
                                    }
                                    viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                });
                            }
                            catch (Exception ex)
                            {
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                        try
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                        catch (Exception)
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                    }
                    index++;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                    });
                }
                // Checked children are walked with this node's folder as their parent.
                if (Node.Nodes.Count > 0)
                {
                    foreach (var fold in Node.Nodes)
                    {
                        if (IsNodeChecked(fold))
                        {
                            await ExportMessagesOfficeArchive(fold, Folder, viewModel);
                        }
                    }
                }
            }
            else if (Node.Nodes.Count > 0)
            {
                foreach (var folderNode in Node.Nodes)
                {
                    if (IsNodeChecked(folderNode))
                    {
                        await ExportMessagesOfficeArchive(folderNode, Parent, viewModel);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + Node.Name + ", Error : " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Archive-side walker for "Thunderbird" trees. Containers (Tag "folder" with children) and
    /// leaves alike become folders found or created by display name under Parent, without
    /// well-known mapping. Maildir leaves upload every file in their directory; MBOX leaves upload
    /// their messages and then walk their children.
    /// </summary>
    async private Task ExportTMessagesOfficeArchive(TreeNode Node, ExchangeFolderInfo Parent, ExportProgressViewModel viewModel)
    {
        try
        {
            int index = 1;
            int MessageCount = 0;
            var NodeName = Node.Text.Split('(')[0].TrimEnd();
            if (IsNodeChecked(Node))
            {
                var Folder = new ExchangeFolderInfo();
                // Containers only pass their folder down, and every child call tests its own
                // selection.
                if (Node.HasChildren && Node.Tag.ToString() == "folder")
                {
                    if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out Folder))
                    {
                        Folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                    }

                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                    }
                    if (Node.Nodes.Count > 0)
                    {
                        foreach (var folderNode in Node.Nodes)
                        {
                            await ExportTMessagesOfficeArchive(folderNode, Folder, viewModel);
                        }
                    }
                }
                else
                {
                    if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out Folder))
                    {
                        Folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                    }

                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                    }
                    if (Node.Tag.ToString() == "cur")
                    {
                        var directory = new DirectoryInfo(Node.File);
                        // Starts as an empty message so the error line below can read a Subject
                        // even when the first Load fails.
                        MailMessage message = new MailMessage();
                        foreach (var file in directory.EnumerateFiles())
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            try
                            {
                                message = MailMessage.Load(file.FullName);
                                string messageId = viewModel.Client.AppendMessage(Folder.Uri, message);

                                using (MemoryStream s = new MemoryStream())
                                {
                                    message.Save(s, SaveOptions.DefaultMsg);
                                    s.Position = 0;
                                    var appendMessage = MapiMessage.FromStream(s);
                                    if (((long)appendMessage.Flags & 1) == 1)
                                    {
                                        viewModel.Client.SetReadFlag(messageId, true);
                                    }
                                }

                                MessageCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    if (viewModel.ProgressValue < viewModel.ProgressMaximum)
                                    {
                                        viewModel.ProgressValue += 1;
                                    }
                                    viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                });
                            }
                            catch (Exception ex)
                            {
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                    }
                    if (Node.Tag.ToString() == "mbox")
                    {
                        using var fileStream = new FileStream(Node.File, FileMode.Open, FileAccess.Read);
                        var mboxReader = new MboxrdStorageReader(fileStream, false);
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            viewModel.ProgressMaximum = (App.IsDemo && Node.Count > 20) ? 20 : Node.Count;
                            // Here the startup label goes to CurrentFolderName, and the first
                            // uploaded message replaces it.
                            viewModel.CurrentFolderName = "[ Exporting : MBOX into  ] " + index.ToString();
                        });
                        MessageCount = 0;
                        var message = mboxReader.ReadNextMessage();
                        while (message != null)
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            if (App.IsDemo && MessageCount >= 20) break;
                            if (!viewModel.IsDateFilterChecked
                                || (viewModel.StartDate.HasValue && (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value &&
                                    viewModel.EndDate.HasValue && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value))
                            {
                                try
                                {
                                    string messageId = viewModel.Client.AppendMessage(Folder.Uri, message);
                                    using (MemoryStream s = new MemoryStream())
                                    {
                                        message.Save(s, SaveOptions.DefaultMsg);
                                        s.Position = 0;
                                        var appendMessage = MapiMessage.FromStream(s);
                                        if (((long)appendMessage.Flags & 1) == 1)
                                        {
                                            viewModel.Client.SetReadFlag(messageId, true);
                                        }
                                    }

                                    MessageCount++;
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        if (viewModel.ProgressValue < viewModel.ProgressMaximum)
                                        {
                                            viewModel.ProgressValue += 1;
                                        }
                                        viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                    });
                                }
                                catch (Exception ex)
                                {
                                    using (var writer = new StreamWriter(LogFilePath, true))
                                    {
                                        await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                    }
                                }
                            }
                            try
                            {
                                message = mboxReader.ReadNextMessage();
                            }
                            catch (Exception)
                            {
                                message = mboxReader.ReadNextMessage();
                            }
                        }
                        index++;
                        // Children are walked only after an MBOX leaf's messages; a maildir leaf's
                        // children are not visited in this method.
                        if (Node.Nodes.Count > 0)
                        {
                            foreach (var foldNode in Node.Nodes)
                            {
                                await ExportTMessagesOfficeArchive(foldNode, Folder, viewModel);
                            }
                        }

                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + Node.Name + ", Error : " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Archive-side walker for the remaining load types. It works like ExportMessagesOfficeArchive,
    /// but the folder name is the display text before "(", so "Projects (8)" becomes "Projects".
    /// </summary>
    async private Task ExportAMessagesOfficeArchive(TreeNode Node, ExchangeFolderInfo Parent, ExportProgressViewModel viewModel)
    {
        try
        {
            int index = 1;
            int MessageCount = 0;
            var NodeName = Node.Text.Split('(')[0].TrimEnd();
            var Folder = new ExchangeFolderInfo();
            if (IsNodeChecked(Node))
            {
                // A folder of this name under Parent is reused if present, otherwise created.
                if (!viewModel.Client.FolderExists(Parent.Uri, NodeName, out Folder))
                {
                    Folder = viewModel.Client.CreateFolder(Parent.Uri, NodeName);
                }

                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now + "::  Created Folder : " + NodeName);
                }

                if (Node.Tag.ToString() == "mbox")
                {
                    using var fileStream = new FileStream(Node.File, FileMode.Open, FileAccess.Read);
                    var mboxReader = new MboxrdStorageReader(fileStream, false);

                    // Converted once so the capped maximum is computed from an int; an
                    // out-of-range Count throws and ends this node through the outer catch.
                    var count = Convert.ToInt32(Node.Count);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        viewModel.ProgressMaximum = (App.IsDemo && count > 20) ? 20 : count;
                        viewModel.ExportCompleted = "[ Exporting : MBOX into  ] " + index.ToString();
                    });
                    MessageCount = 0;
                    var message = mboxReader.ReadNextMessage();
                    while (message != null)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        if (App.IsDemo && MessageCount >= 20) break;
                        // Same inclusive date test as the other walkers; with the filter on and a
                        // bound missing, every message is skipped.
                        if (!viewModel.IsDateFilterChecked
                            || (viewModel.StartDate.HasValue && (DateTimeOffset)message.Date.Date >= viewModel.StartDate.Value &&
                                viewModel.EndDate.HasValue && (DateTimeOffset)message.Date.Date <= viewModel.EndDate.Value))
                        {
                            try
                            {
                                string messageId = viewModel.Client.AppendMessage(Folder.Uri, message);
                                using (MemoryStream s = new MemoryStream())
                                {
                                    message.Save(s, SaveOptions.DefaultMsg);
                                    s.Position = 0;
                                    var appendMessage = MapiMessage.FromStream(s);
                                    if (((long)appendMessage.Flags & 1) == 1)
                                    {
                                        viewModel.Client.SetReadFlag(messageId, true);
                                    }
                                }

                                MessageCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    if (viewModel.ProgressValue < viewModel.ProgressMaximum)
                                    {
                                        viewModel.ProgressValue += 1;
                                    }
                                    viewModel.CurrentFolderName = "[ Exporting Message : " + NodeName + "/" + message.Subject + " ] ";
                                });
                            }
                            catch (Exception ex)
                            {
                                using (var writer = new StreamWriter(LogFilePath, true))
                                {
                                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + NodeName + ", Message Subject: " + message.Subject + ", Message Index : " + MessageCount.ToString() + ", Error : " + ex.Message);
                                }
                            }
                        }
                        try
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                        catch (Exception)
                        {
                            message = mboxReader.ReadNextMessage();
                        }
                    }
                    index++;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                    });
                }
                // Checked children nest under this node's folder.
                if (Node.Nodes.Count > 0)
                {
                    foreach (var fold in Node.Nodes)
                    {
                        if (IsNodeChecked(fold))
                        {
                            await ExportAMessagesOfficeArchive(fold, Folder, viewModel);
                        }
                    }
                }
            }
            else if (Node.Nodes.Count > 0)
            {
                foreach (var folderNode in Node.Nodes)
                {
                    if (IsNodeChecked(folderNode))
                    {
                        await ExportAMessagesOfficeArchive(folderNode, Parent, viewModel);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  Folder : " + Node.Name + ", Error : " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Returns file unchanged when nothing exists at that path. Otherwise it appends a number in
    /// parentheses, counting up from 1, or from a number the name already ends with, until the path
    /// is free. ext, when given, replaces the extension in the result.
    /// </summary>
    private string AppendFileNumberIfExists(string file, string ext = "")
    {
        if (File.Exists(file))
        {
            var path = Path.GetDirectoryName(file);
            string name = Path.GetFileNameWithoutExtension(file);
            string extention = string.IsNullOrEmpty(ext) ? Path.GetExtension(file) : ext;
            int index = 0;
            // Matches a parenthesised number at the very end of the name without its extension,
            // such as "(3)" in "Report (3)".
            var rg = new System.Text.RegularExpressions.Regex(@"\(([0-9]+)\)$");
            var match = rg.Match(name);
            var joinChar = " ";
            if (match.Success)
            {
                // With an existing number no separator is added, because the name keeps its own
                // spacing: a taken "Report (3).msg" gives "Report (4).msg", and "Report(3)" gives
                // "Report(4)".
                joinChar = string.Empty;
                var matchResult = match.Groups[1].Captures[0].Value;
                // A number too large for int makes int.Parse throw.
                index = int.Parse(matchResult);
                // Replace removes every "(3)" in the name, not only the final one: "A(3) B (3)"
                // becomes "A B " and then "A B (4)".
                name = name.Replace("(" + matchResult + ")", "");
            }

            // Without an existing number, a taken "Report.msg" gives "Report (1).msg", then
            // "Report (2).msg", and so on until a free name is found.
            do
            {
                index++;
                file = Path.Combine(path, $"{name}{joinChar}({index}){extention}");
            } while (File.Exists(file));
        }

        return file;
    }
    /// <summary>
    /// True when the node or any node below it is checked; Any stops at the first checked child,
    /// and a node without children counts only on its own box.
    /// </summary>
    public bool IsNodeChecked(TreeNode treeNode)
    {
        return treeNode.IsChecked || treeNode.Nodes.Any(IsNodeChecked);
    }
    /// <summary>
    /// Search-result counterpart of ExportDataAsync: same output folder, log naming, Result
    /// handling and closing, but it writes the Messages list instead of tree nodes and has no
    /// live-mailbox branch.
    /// </summary>
    private async Task ExportSelectedDataAsync(ExportProgressViewModel viewModel)
    {
        try
        {
            cts = new();
            var NordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
            Directory.CreateDirectory(NordeLixDir);
            LogFilePath = NordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " ).log";

            viewModel.IsRunning = true;
            // Only the exact lowercase value "pst" picks the PST path; any other value goes to
            // ExportEmails.
            if (viewModel.ExportFormat == "pst")
            {
                await ExportSelectedMsgToPst(NordeLixDir, viewModel, cts.Token);
            }
            else
            {
                await ExportEmails(NordeLixDir, viewModel, cts.Token);
            }

            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + ":: [ Export Completed! ]");
            }
            Result = DialogResult.Ok;
        }
        catch (OperationCanceledException)
        {
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + ":: [ Cancelled By User! ]");
            }
            Result = DialogResult.Error;
        }
        catch (Exception ex)
        {
            // As in the folder export, any other failure is kept in Error for the caller, and
            // the window still closes.
            Error = ex.ToString();
            Result = DialogResult.Error;
            using (var writer = new StreamWriter(LogFilePath, true))
            {
                await writer.WriteLineAsync(DateTime.Now + "::  File : , Error : " + ex.Message);
            }
        }
        viewModel.IsRunning = false;
        Close();
    }
    /// <summary>
    /// Writes each message of Messages as a file into NordeLix/Search Result, named and saved by
    /// ExportMessage. Each message has its own try, so failures are counted and logged while the
    /// rest continue; cancellation is rethrown and ends the export.
    /// </summary>
    public async Task ExportEmails(string nordeLixdir, ExportProgressViewModel viewModel, CancellationToken token ) 
    {
        int msgCount = 0;
        int failed = 0;
        // All results go into one flat folder; name clashes are resolved by ExportMessage with
        // numbered names.
        string exportFolder = Path.Combine(nordeLixdir, "Search Result");
        Directory.CreateDirectory(exportFolder);

        await Task.Run(async () =>
        {
            using (var logWriter = new StreamWriter(LogFilePath, true))
            {
                await logWriter.WriteLineAsync($"{DateTime.Now}:: [ Starting Export into:Search Result ...]");
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressMaximum = 0;
                viewModel.ProgressValue = 0;
                // Trial mode caps the bar at 20 when there are at least 20 results.
                viewModel.ProgressMaximum = (App.IsDemo && viewModel.Messages.Count >= 20) ? 20 : viewModel.Messages.Count;
            }, DispatcherPriority.Background);

            // Iterate through the search results (viewModel.Messages). Each message has its own
            // try block, so a failing message is logged and the export goes on with the next.
            foreach (var message in viewModel.Messages)
            {
                try
                {
                    // Convert MailMessage to MapiMessage (required by ExportMessage)
                    var mapiMessage = MapiMessage.FromMailMessage(message);

                    // The cancel check follows the conversion, inside the try, and the first catch
                    // below rethrows it.
                    token.ThrowIfCancellationRequested();

                    // break ends the whole loop once 20 messages have been written in trial mode.
                    if (App.IsDemo && msgCount >= 20) break;

                    await ExportMessage(mapiMessage, exportFolder, viewModel.ExportFormat, viewModel.NamingConvention, token);

                    msgCount++;

                    // Update UI on the main thread
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.CurrentFolderName = "Search Result" + "/" + message.Subject;
                        viewModel.ProgressValue++;
                    }, DispatcherPriority.Background);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures include conversion errors, since FromMailMessage also runs inside
                    // this try.
                    failed++;

                    using (var logWriter = new StreamWriter(LogFilePath, true))
                    {
                        await logWriter.WriteLineAsync(DateTime.Now + "::  File : , Error : " + ex.Message);
                    }
                }
            }

            // Log export summary
            using (var logWriter = new StreamWriter(LogFilePath, true))
            {
                await logWriter.WriteLineAsync(DateTime.Now + "::  Folder : Search Result, Items: Exported Successfuly = " + msgCount + ", Failed = " + failed);
            }

        });

    }
    /// <summary>
    /// Builds the output path from folderPath, the sanitised subject, the delivery date and the
    /// sender according to namingConvention, then saves the message in the format named by
    /// exportFormat. The extension is the lowercased format name, and AppendFileNumberIfExists
    /// numbers the name when a file already exists.
    /// </summary>
    private async Task ExportMessage(MapiMessage message, string folderPath, string exportFormat, string namingConvention, CancellationToken token)
    {
        // On Windows a subject "Re: plan?" becomes "Re_ plan_"; with "Subject+Date(YYYY-MM-DD)"
        // and format "PDF", the path ends in "Re_ plan_ (yyyy-MM-dd).pdf" with the delivery date
        // in place of the pattern.
        string filename = SanitizeFileName(message.Subject);
        var fileExt = exportFormat.ToLower();
        string finalFilePath = Path.Combine(folderPath,filename);
        // The date part is formatted inside parentheses as its convention label says:
        // day-month-year for Date(DD-MM-YYYY), year-month-day for Date(YYYY-MM-DD).
        var fileDate = $"({message.DeliveryTime:dd-MM-yyyy})";
        var isoDate = $"({message.DeliveryTime:yyyy-MM-dd})";
        // The sender's address is wrapped in square brackets and, unlike the subject, is not
        // passed through SanitizeFileName.
        var Sender = $"[{message.SenderEmailAddress}]";
        // Only these exact strings are recognised. For example, "Date(YYYY-MM-DD)+Subject" with
        // subject "Plan" and format "MSG" gives "(yyyy-MM-dd) Plan.msg" with the delivery date
        // filled in.
        switch (namingConvention)
        {
            case "Subject":
                 finalFilePath = Path.Combine(folderPath, filename + $".{fileExt}");
                break;
            case "Subject+Date(YYYY-MM-DD)":
                 finalFilePath = Path.Combine(folderPath, filename + " " + isoDate + $".{fileExt}");
                break;
            case "Subject+Date(DD-MM-YYYY)":
                 finalFilePath = Path.Combine(folderPath, filename + " " + fileDate + $".{fileExt}");
                break;
            case "Date(YYYY-MM-DD)+Subject":
                 finalFilePath = Path.Combine(folderPath, isoDate + " " + filename + $".{fileExt}");
                break;
            case "From+Subject+Date(DD-MM-YYYY)":
                finalFilePath = Path.Combine(folderPath, Sender + " " + filename + " " + fileDate + $".{fileExt}");
                break;
            case "From+Subject+Date(YYYY-MM-DD)":
                finalFilePath = Path.Combine(folderPath, Sender + " " + filename + " " + isoDate + $".{fileExt}");
                break;
            case "Date(DD-MM-YYYY)+From+Subject":
                finalFilePath = Path.Combine(folderPath, fileDate + " " + Sender + " " + filename + $".{fileExt}");
                break;
            case "Date(YYYY-MM-DD)+From+Subject":
                finalFilePath = Path.Combine(folderPath, isoDate + " " + Sender + " " + filename + $".{fileExt}");
                break;
            default:
                // An unknown naming convention gets a fresh GUID as its name, so each such export
                // becomes a new file.
                finalFilePath = Path.Combine(folderPath, Guid.NewGuid() + $".{fileExt}");
                break;
        }

        switch (fileExt)
        {
            case "pdf":
                {
                    // A free name is chosen first and then created with FileMode.Create; PdfHelper
                    // writes into the stream, which is flushed before disposal.
                    var pdfPath = AppendFileNumberIfExists(finalFilePath);

                    await using (var fileStream = new FileStream(pdfPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await PdfHelper.SaveAsPdfAsync(message, fileStream, pdfPath, token);
                        await fileStream.FlushAsync(token);
                    }
                    break;
                }

            case "msg":
                message.Save(AppendFileNumberIfExists(finalFilePath), SaveOptions.DefaultMsg);
                break;

            case "emlx":
                message.Save(AppendFileNumberIfExists(finalFilePath), SaveOptions.DefaultEmlx);
                break;

            case "html":
                message.Save(AppendFileNumberIfExists(finalFilePath), SaveOptions.DefaultHtml);
                break;

            case "mhtml":
                message.Save(AppendFileNumberIfExists(finalFilePath), SaveOptions.DefaultMhtml);
                break;

            case "rtf":
                // RTF output is the message's RTF body text only; no headers are written.
                await File.WriteAllTextAsync(AppendFileNumberIfExists(finalFilePath), message.BodyRtf, token);
                break;

            // Any format value without a case here, "eml" included, is saved as EML under a name
            // ending in that value.
            default:
                message.Save(AppendFileNumberIfExists(finalFilePath), SaveOptions.DefaultEml);
                break;
        }
    }
    /// <summary>
    /// Makes a subject usable as a file name. A null or blank subject gives "(no subject)", each
    /// character invalid on this platform becomes "_", and the result is cut to maxLength
    /// characters, so a 250-character subject keeps its first 100. On Linux only "/" and the null
    /// character count as invalid.
    /// </summary>
    public static string SanitizeFileName(string subject, int maxLength = 100)
    {
        if (string.IsNullOrWhiteSpace(subject))
            return "(no subject)";

        char[] invalidChars = Path.GetInvalidFileNameChars();

        // Replace invalid characters with underscore and trim excessive length
        return new string(subject
            .Select(c => invalidChars.Contains(c) ? '_' : c)
            .Take(maxLength)
            .ToArray());
    }
    /// <summary>
    /// Writes all search results into one new PST with a single "Search Result" folder. The try
    /// wraps the whole loop, so the first failing message ends it; failed is then 1 and the summary
    /// is still logged. A cancel skips the summary and propagates to ExportSelectedDataAsync, while
    /// the usings still close the PST and its stream.
    /// </summary>
    private async Task ExportSelectedMsgToPst(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
    {
        int msgCount = 0, failed = 0;

        using (var writer = new StreamWriter(LogFilePath, true))
        {
            await writer.WriteLineAsync(DateTime.Now + ":: [ Starting Export into " + viewModel.ExportFormat.ToUpper() + " ... ]");
        }
        // The yyMMdd_HHmmss stamp gives names like "Search Result_" plus the stamp plus ".pst";
        // FileMode.Create replaces any file already at that path.
        var exportFile1 = DateTime.Now.ToString("yyMMdd_HHmmss");
        string exportFilePath = Path.Combine(NordeLixDir, "Search Result" + "_" + exportFile1 + ".pst");

        await Task.Run(async () =>
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressMaximum = 0;
            }, DispatcherPriority.Background);
            using (var dstStream = new FileStream(exportFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var dstPST = PersonalStorage.Create(dstStream, FileFormatVersion.Unicode))
            {
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        // Trial mode caps the bar at 20 when there are at least 20 results.
                        viewModel.ProgressMaximum = (App.IsDemo && viewModel.Messages.Count >= 20) ? 20 : viewModel.Messages.Count;
                    }, DispatcherPriority.Background);
                    // AddSubFolder on the new PST's root makes the single folder that receives
                    // every message.
                    var folderInfo = dstPST.RootFolder.AddSubFolder("Search Result");
                    foreach (var msg in viewModel.Messages)
                    {
                        // Checked before each message; the matching catch below raises it again.
                        token.ThrowIfCancellationRequested();
                        if (App.IsDemo && msgCount >= 20) break;

                        // Each MailMessage is converted to MAPI form as it is added.
                        folderInfo.AddMessage(MapiMessage.FromMailMessage(msg));
                        msgCount++;

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = folderInfo.DisplayName + "/" + msg.Subject;
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                    }
                }
                catch (OperationCanceledException)
                {
                    // When the token was cancelled, a new cancellation exception is thrown here,
                    // which skips the summary log; the usings still dispose the PST and its
                    // stream.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    failed++;
                    using (var writer = new StreamWriter(LogFilePath, true))
                    {
                        await writer.WriteLineAsync(DateTime.Now + "::  File : , Error : " + ex.Message);
                    }
                }

                using (var writer = new StreamWriter(LogFilePath, true))
                {
                    await writer.WriteLineAsync(DateTime.Now + "::  Folder : Search Result, Items: Exported Successfuly = " + msgCount + ", Failed = " + failed);
                }
            }
        });
    }

    /// <summary>
    /// Cancels at once, without the confirmation or the status text of CloseButton_Click; the
    /// running export ends at its next check, and its entry method then logs the cancel and closes
    /// the window.
    /// </summary>
    private void AbortBtn_Click(object sender, RoutedEventArgs e)
    {
        cts.Cancel();
    }
}
