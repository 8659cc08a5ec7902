/*
 * Filters mail from the checked folder nodes by sender, recipient, body words, subject,
 * attachments and date range, and collects the matches into FilteredMessages for display.
 * SearchCommand walks the top-level Nodes and hands each one whose subtree has any checked node to
 * ProcessNodeAsync, which recurses through the children. Each checked node is read on a
 * thread-pool task, either as a directory of EML files (Thunderbird "cur" nodes) or as an mbox
 * file, and every message is tested by IsMatches against the bound filter properties. Progress
 * text and matches reach the UI through the dispatcher, and StopCommand cancels the token of the
 * latest search.
 */
using Avalonia.Threading;
using Aspose.Email;
using Aspose.Email.Storage.Mbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Helpers;
using LanvaTor.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace LanvaTor.ViewModels
{
    public partial class SearchMailViewModel : ViewModelBase
    {
        /// <summary>
        /// Compared with "Thunderbird" in ProcessNodeAsync to decide whether a "cur" node is read
        /// as a directory of EML files rather than as an mbox file.
        /// </summary>
        public string LoadType { get; set; }
        public MboxStorageReader Mbox { get; set; }

        [ObservableProperty]
        private TreeNode selectedNode;
        public ObservableCollection<TreeNode> Nodes { get; }
        [ObservableProperty]

        public bool isLoading;
        /// <summary>
        /// Replaced at the start of every search, so StopCommand cancels only the most recent
        /// search.
        /// </summary>
        CancellationTokenSource cts;
        [ObservableProperty]
        public bool isChecked;
        [ObservableProperty]
        public bool isAllChecked = true;
        [ObservableProperty]

        public bool isReadChecked;
        [ObservableProperty]

        public bool isUnreadChecked;
        [ObservableProperty]

        public bool isHasAttachmentChecked;
        [ObservableProperty]

        public string from;
        [ObservableProperty]
        public string to;
        [ObservableProperty]
        public string subject;
        [ObservableProperty]
        public string hasWords;
        [ObservableProperty]
        public bool hasAttachment;
        [ObservableProperty]
        private bool selectAll;

        /// <summary>
        /// Runs when SelectAll changes and applies the value to the messages currently listed;
        /// messages added to the list later keep their own IsChecked.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            foreach (var message in FilteredMessages)
            {
                message.IsChecked = value;
            }
        }
        [ObservableProperty]
        private bool isCountVisible;
        [ObservableProperty]
        private string itemsCount = "";
        public ObservableCollection<SearchMessageInfo> FilteredMessages { get; set; } = new();
        [ObservableProperty]
        public DateTimeOffset? startDate;
        [ObservableProperty]
        public DateTimeOffset? endDate;
        [ObservableProperty]
        private EmailColorMapper colorMapper = new();

        /// <summary>
        /// The caller's node collection is kept by reference, so checkbox changes made in the tree
        /// are seen by the next search.
        /// </summary>
        public SearchMailViewModel(ObservableCollection<TreeNode> nodes, string loadType, EmailColorMapper colorMapper)
        {
            Nodes = nodes;
            LoadType = loadType;
            ColorMapper = colorMapper;
        }

        [RelayCommand]
        public async Task SearchCommand()
        {
            try
            {

                cts = new();
                IsLoading = true;
                // Reset before the list is cleared, so a true value unchecks the old results and
                // does not carry over to the new ones.
                SelectAll = false;
                FilteredMessages.Clear();
                foreach (var node in Nodes)
                {
                    // True when the node or any descendant is checked, so an unchecked parent is
                    // still walked to reach its checked children.
                    if (IsNodeChecked(node))
                    {
                        IsCountVisible = true;
                        // Awaited one node at a time, so results are added in tree order and only
                        // one background task reads files at once.
                        await ProcessNodeAsync(node, cts.Token);
                    }
                }
            }
            catch (OperationCanceledException)
            {

            }
            finally
            {
                // Reached after a completed, stopped or failed search alike, so the loading state
                // is always cleared and the final count replaces the progress text.
                IsLoading = false;
                ItemsCount = $"{FilteredMessages.Count} Messages Found.";
            }
        }

        private async Task ProcessNodeAsync(TreeNode node, CancellationToken token)
        {
            // Counts the messages scanned in this node only; it is shown before being incremented,
            // so the first message reads as "0/N" against node.Count.
            int count = 0;
            if (node.IsChecked)
            {


                // File reading and matching run off the UI thread; ItemsCount and FilteredMessages
                // are bound to the view, so they are changed only through the dispatcher.
                await Task.Run(async () =>
                {
                    if (LoadType == "Thunderbird" && node.Tag == "cur")
                    {
                        var directoryInfo = new DirectoryInfo(node.File);

                        foreach (var fileInfo in directoryInfo.EnumerateFiles())
                        {
                            // Checked once per file, so Stop takes effect between files.
                            token.ThrowIfCancellationRequested();
                            MailMessage message = MailMessage.Load(fileInfo.FullName, new EmlLoadOptions());
                            // Awaited for every message, so scanning waits until the UI thread has
                            // applied the progress text.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            ItemsCount = $" Searching in {node.Name} {count}/{node.Count}", DispatcherPriority.Background);

                            // IsMatches reads the filter properties from this background thread,
                            // so filter edits made during a search can affect later messages.
                            if (IsMatches(message))
                            {
                                try
                                {
                                    // Checked again after matching, so a Stop during the match
                                    // test keeps this message out of the results.
                                    token.ThrowIfCancellationRequested();
                                    
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    FilteredMessages.Add(new SearchMessageInfo(message)), DispatcherPriority.Background);
                                }
                                catch (OperationCanceledException)
                                {

                                    throw;
                                }
                            }


                            count++;

                        }



                    }
                    else if (!string.IsNullOrEmpty(node.File) && !string.IsNullOrEmpty(node.Tag))
                    {

                        // Used only when the node has both a file path and a tag; otherwise the
                        // node adds no messages and only its children are visited.
                        using (var Stream = new FileStream(node.File, FileMode.Open, FileAccess.Read))
                        using (var Mailbox = new MboxrdStorageReader(Stream, false))
                        {


                            // Read all messages in a loop
                            for (var message = Mailbox.ReadNextMessage(); message != null; message = Mailbox.ReadNextMessage())
                            {
                                try
                                {
                                    // Cancellation is tested before each mbox message, so Stop
                                    // takes effect between messages.
                                    token.ThrowIfCancellationRequested();
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    ItemsCount = $" Searching in {node.Name} {count}/{node.Count}", DispatcherPriority.Background);

                                    if (IsMatches(message))
                                    {
                                        await Dispatcher.UIThread.InvokeAsync(() =>
                                        FilteredMessages.Add(new SearchMessageInfo(message)), DispatcherPriority.Background);
                                    }
                                }
                                catch (OperationCanceledException)
                                {

                                    throw;
                                }
                                count++;
                            }
                        }
                    }
                });
            }

            // Children are visited after this node's own messages, whether or not this node is
            // checked, giving a depth-first walk.
            foreach (var child in node.Nodes)
            {
               
                    await ProcessNodeAsync(child, token);
                
            }
        }

        [RelayCommand]
        public void ClearFilterCommand()
        {
            From = string.Empty;
            To = string.Empty;
            Subject = string.Empty;
            HasWords = string.Empty;
            StartDate = null;
            EndDate = null;
            FilteredMessages.Clear();
            IsHasAttachmentChecked = false;
            IsAllChecked = true;
            IsReadChecked = false;
            IsUnreadChecked = false;
            SelectAll = false;
            IsCountVisible = false;

        }

        [RelayCommand]
        public void StopCommand()
        {
            // Does nothing before the first search. Otherwise the next token check throws, and the
            // exception propagates through the recursion to SearchCommand, which keeps the partial
            // results.
            cts?.Cancel();
        }

        public bool IsNodeChecked(TreeNode node)
        {

            return node.IsChecked || node.Nodes.Any(IsNodeChecked);
        }

        /// <summary>
        /// Same test as IsNodeChecked applied to a whole collection; an empty collection yields
        /// false.
        /// </summary>
        public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes) => nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));

        public bool IsMatches(MailMessage message)
        {


            // Starts true and each filter that is set is ANDed in, so with no filters every
            // message matches.
            bool match = true;

            if (!string.IsNullOrEmpty(From))
            {
                // Several senders can be separated by ';', for example "alice; bob", each trimmed.
                // A message passes if its sender address contains any of them, ignoring case.
                var addresses = From.Trim(';', ' ').Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                match &= addresses.Any(addr => message.From.Address.Contains(addr, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrEmpty(To))
            {
                var addresses = To.Trim(';', ' ').Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // A message passes if any address in its To list contains any entered fragment.
                match &= addresses.Any(addr => message.To.Any(r => r.Address.Contains(addr, StringComparison.OrdinalIgnoreCase)));
            }
            if (!string.IsNullOrEmpty(HasWords))
            {
                // Words are separated by commas only; ';' is just trimmed from the ends. For
                // "invoice, due", a body containing either word passes.
                var words = HasWords.Trim([',', ' ', ';']).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                match &= words.Any(word => message.Body.Contains(word, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(Subject))
            {
                // One substring of the subject, ignoring case; a whitespace-only value is ignored.
                match &= message.Subject.Contains(Subject, StringComparison.OrdinalIgnoreCase);
            }
            if (IsHasAttachmentChecked)
            {
                // Uses IsHasAttachmentChecked and requires at least one attachment.
                match &= message.Attachments.Count > 0;
            }
            // The date range applies only when both dates are set; both ends are inclusive: the
            // end day counts whole, up to the start of the day after it. Each picker value is
            // taken by its clock time with the offset removed.
            if (StartDate.HasValue)
            {
                if (EndDate.HasValue)
                {
                    var start = StartDate.Value.DateTime;
                    // The start keeps its time of day, while the end is moved to midnight after
                    // its day. An end picked at 17:30 still admits a message sent at 23:59 that
                    // day.
                    var end = EndDate.Value.DateTime.Date.AddDays(1);
                    match &= message.Date >= start && message.Date < end;
                }
            }

            return match;
        }


    }
}
