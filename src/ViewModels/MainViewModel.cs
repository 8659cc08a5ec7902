/*
 * Drives a mailbox viewer. It builds a folder tree, then fills FilteredMessages page by page, up
 * to 20 messages at a time, from the selected folder. A folder tagged "cur" under the deeper-tree
 * load type is read as one EML file per message; other folders are read from the sequential mbox
 * reader held in Mbox. FilterAttachment resets the shared LoadIndex cursor, reopens the reader and
 * loads the first page, and LoadMoreCommand continues from there. Editing FilterText starts a
 * one-second debounce that ends in FilterAttachment, and IsMatches decides which messages pass.
 * Theme changes recolor the senders already shown.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using Aspose.Email;
using Aspose.Email.Storage.Mbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Helpers;
using LanvaTor.Models;
using LanvaTor.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LanvaTor.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        public readonly ISettingsService settingsService;

        /// <summary>
        /// Read forward only by LoadMoreCommand, so each page continues where the previous one
        /// stopped rather than skipping by LoadIndex; FilterAttachment replaces it to start over.
        /// </summary>
        public MboxStorageReader Mbox { get; set; }
        /// <summary>
        /// Compared against a fixed string: it picks the tree depth in PopulateTree and, with a
        /// node Tag of "cur", the file-per-message path in LoadMoreCommand.
        /// </summary>
        public string LoadType { get; set; }

        #region Message List
        [ObservableProperty]
        private string mboxFilePath;

        [ObservableProperty]
        private bool isDemo;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool hasCountLoaded;

        [ObservableProperty]
        public bool hasMessages;

        [ObservableProperty]
        public bool isMailboxOpen;
        #endregion

        #region MessageTree
        [ObservableProperty]
        private TreeNode selectedNode;

        [ObservableProperty]
        private MessageInfo selectedMessage;

        /// <summary>
        /// Passed to every MessageInfo created here to pick sender colors; OnThemeChanged sets its
        /// CurrentTheme before recoloring.
        /// </summary>
        [ObservableProperty]
        private EmailColorMapper colorMapper = new EmailColorMapper();

        public ObservableCollection<Attachment> Attachments { get; set; } = new ObservableCollection<Attachment>();
        /// <summary>
        /// Cursor into the current folder: in file folders it is the number of files to skip on the
        /// next page, and it is the index handed to MessageInfo.FromMailMessage.
        /// </summary>
        public int LoadIndex { get; set; }
        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        public ObservableCollection<MessageInfo> Messages { get; set; } = new ObservableCollection<MessageInfo>();
        /// <summary>
        /// Filled page by page by LoadMoreCommand and emptied by FilterAttachment; this is what the
        /// list and theme recolor work on.
        /// </summary>
        public ObservableCollection<MessageInfo> FilteredMessages { get; set; } = new ObservableCollection<MessageInfo>();
        #endregion

        #region Filter
        [ObservableProperty]
        private string filterText = "";

        [ObservableProperty]
        private bool _isHasAttachmentsChecked = false;

        /// <summary>
        /// Replaced on each FilterText edit. Both the pending debounce delay and any
        /// LoadMoreCommand started while it is current read its token, so a newer edit stops both.
        /// </summary>
        private CancellationTokenSource? debounceTokenSource;

        #endregion

        public MainViewModel(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            Nodes = new ObservableCollection<TreeNode>();
            // Application-wide event; Dispose removes the handler again.
            Application.Current.ActualThemeVariantChanged += OnThemeChanged;
        }
        private void OnThemeChanged(object? sender, EventArgs e)
        {
            // Set before the posted recolor runs, so the mapper holds the new variant when
            // GetColorForEmail is called.
            ColorMapper.CurrentTheme = Application.Current.ActualThemeVariant;

            // This forces the bindings and the random helper to re-evaluate
            Dispatcher.UIThread.Post(() =>
            {
                // This forces the UI to re-calculate the contrasting color
                foreach (var msg in FilteredMessages)
                {
                    // Only messages already in FilteredMessages are recolored here; later pages
                    // get colors from the mapper when they are created.
                    msg.RandomColor = ColorMapper.GetColorForEmail(msg.SenderEmail);
                }

                // Trigger a refresh for the Reading Pane badge
                if (SelectedMessage != null)
                {
                    SelectedMessage.Body = SelectedMessage.Body;
                }
            });
        }
        /// <summary>
        /// Builds the folder tree into Nodes, selects a start folder, whose first page the folder
        /// tree bound to SelectedNode then loads, and only then loads counts, so messages appear
        /// before the slower count pass finishes. Any failure after the tree is built leaves
        /// HasCountLoaded false.
        /// </summary>
        public async Task PopulateTree(string mailboxPath, string loadType)
        {
            // Fills Nodes; the indexing below expects a root with child folders, and for the
            // deeper load type one more level beneath the first child.
            await MBOXHelper.CreateTreeNodes(mailboxPath, loadType, Nodes);

            if (Nodes.Count > 0)
            {
                try
                {

                    IsMailboxOpen = true;
                    // Inbox is matched case-insensitively at the folder level; with none, the
                    // first folder there is chosen. An empty level throws on [0], the catch takes
                    // it, and counts are not loaded.
                    if (LoadType == "Thunderbird")
                    {
                        SelectedNode = Nodes[0].Nodes[0].Nodes.FirstOrDefault(n => n.Name.Equals("Inbox", StringComparison.OrdinalIgnoreCase)) ?? Nodes[0].Nodes[0].Nodes[0];
                    }
                    else
                    {
                        SelectedNode = Nodes[0].Nodes.FirstOrDefault(n => n.Name.Equals("Inbox", StringComparison.OrdinalIgnoreCase)) ?? Nodes[0].Nodes[0];
                    }
                    await MBOXHelper.LoadCountAsync(Nodes[0]);
                    HasCountLoaded = true;
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Loads the next page of up to 20 messages into FilteredMessages, resuming at LoadIndex
        /// for file folders or at the reader's position for mbox.
        /// </summary>
        [RelayCommand]
        public async Task LoadMoreCommand(object sender)
        {
            // A load that a newer filter edit replaces stops at its next message.
            var filterToken = debounceTokenSource?.Token ?? CancellationToken.None;
            try
            {
                IsLoading = true;
                // Both the load type and a "cur" tag are needed for the file path; every other
                // combination reads from Mbox.
                if (LoadType == "Thunderbird" && SelectedNode.Tag == "cur")
                {

                    DirectoryInfo folder = new DirectoryInfo(SelectedNode.File);
                    // Skip(LoadIndex) resumes after files handled by earlier pages, so paging
                    // assumes the directory lists files in the same order each time.
                    var fs = await Task.Run(() =>
                       folder.EnumerateFiles().Skip(LoadIndex)
                    );
                    int count = 0;
                    foreach (var item in fs)
                    {
                        if (filterToken.IsCancellationRequested) break;
                        try
                        {
                            Aspose.Email.MailMessage message = Aspose.Email.MailMessage.Load(item.FullName, new EmlLoadOptions());
                            // With no filter every parsed message is added; with one, only
                            // IsMatches hits are added, at background priority. count counts added
                            // messages only, so if 1 in 10 matches, a page reads about 200 files.
                            if (IsHasAttachmentsChecked || !string.IsNullOrEmpty(FilterText))
                            {
                                if (IsMatches(message))
                                {
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        FilteredMessages.Add(MessageInfo.FromMailMessage(message, LoadIndex, ColorMapper));
                                        count++;
                                    }, DispatcherPriority.Background);
                                }
                            }
                            else
                            {
                                // Added without dispatching, so this branch expects to be running
                                // on the UI thread.
                                FilteredMessages.Add(MessageInfo.FromMailMessage(message, LoadIndex, ColorMapper));
                                count++;
                            }
                            // Advances for every parsed file, matched or not, because it is the
                            // next page's skip count.
                            LoadIndex++;
                            // With LoadIndex 40 and no filter, this page adds files 40 through 59
                            // and leaves LoadIndex at 60.
                            if (count >= 20) break;
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to parse still advances LoadIndex, so the next
                            // page's skip starts after it and no shown message is added again.
                            LoadIndex++;
                            continue;
                        }
                    }
                }
                else
                {
                    if (Mbox is not null)
                    {
                        int count = 0;
                        // Continues from wherever the last page stopped; null marks the end of the
                        // mailbox.
                        Aspose.Email.MailMessage message = Mbox.ReadNextMessage();
                        while (message is not null && !filterToken.IsCancellationRequested)
                        {
                            try
                            {
                                if (IsHasAttachmentsChecked || !string.IsNullOrEmpty(FilterText))
                                {
                                    if (IsMatches(message))
                                    {
                                        await Dispatcher.UIThread.InvokeAsync(() =>
                                        {
                                            FilteredMessages.Add(MessageInfo.FromMailMessage(message, LoadIndex, ColorMapper));
                                            count++;
                                        }, DispatcherPriority.Background);
                                    }
                                }
                                else
                                {
                                    FilteredMessages.Add(MessageInfo.FromMailMessage(message, LoadIndex, ColorMapper));
                                    count++;
                                }
                                LoadIndex++;
                                // Breaking before the next read means the following page's first
                                // ReadNextMessage returns the next unhandled message, so none is
                                // skipped.
                                if (count >= 20) break;
                                message = Mbox.ReadNextMessage();
                            }
                            catch (Exception ex)
                            {
                                // A failing message is passed over by reading the next; LoadIndex
                                // is not advanced, as mbox paging does not skip by it.
                                message = Mbox.ReadNextMessage();
                                continue;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // Placed after the outer catch, so the busy flag clears whether the page finished, was
            // cancelled or threw.
            IsLoading = false;
        }

        [RelayCommand]
        public async Task SearchMessagesAsync(object sender)
        {

        }

        [RelayCommand]
        public void ClearFiltersCommand(object sender)
        {
            // FilterText starts the debounced reload only if it was not already empty; clearing
            // the checkbox alone triggers nothing here.
            FilterText = "";
            IsHasAttachmentsChecked = false;
        }

        /// <summary>
        /// Waits on the token of the edit that scheduled it, so only the last edit in a burst
        /// reloads. A cancel during the delay lands in the catch; a later cancel is seen by
        /// LoadMoreCommand.
        /// </summary>
        private async Task DebounceTextChange(string text, CancellationToken cancellationToken)
        {
            try
            {
                // Wait for 1 second of user silence.
                // If a letter is typed within this second, the previous token cancels this delay.
                await Task.Delay(1000, cancellationToken);

                // 1. Clear the current UI view first so the user sees a reset
                LoadIndex = 0;
                await FilterAttachment();
            }
            catch (TaskCanceledException){ }
        }

        /// <summary>
        /// Restarts the selected folder from its first message under the current filters; the
        /// debounce calls it and it is also exposed as a command.
        /// </summary>
        [RelayCommand]
        public async Task FilterAttachment()
        {
            LoadIndex = 0;
            Messages.Clear();
            FilteredMessages.Clear();
            // Non-"cur" folders are mbox files, so a fresh reader at the start of the file
            // replaces Mbox; this is how a new filter rereads from the first message.
            if (SelectedNode.Tag != "cur")
            {

                var fileStream = new FileStream(SelectedNode.File, FileMode.Open, FileAccess.Read);
                Mbox = MboxStorageReader.CreateReader(fileStream, new Aspose.Email.Storage.Mbox.MboxLoadOptions());
            }
            // With a filter active, this one page may read far past 20 messages to find matches.
            await LoadMoreCommand(null);
            // Selects the first result for the reading pane; an empty result leaves
            // SelectedMessage unchanged.
            HasMessages = FilteredMessages.Count > 0;
            if (HasMessages)
                SelectedMessage = FilteredMessages[0];
        }

        private async void OnNavigationStarting(object? sender, WebViewCore.Events.WebViewUrlLoadingEventArg e)
        {
            // The cross-platform RawArgs property holds the native platform event argument
            if (e.RawArgs is not null)
            {
                // 1. Safely extract IsUserInitiated via reflection
                bool isUserInitiated = false;
                // RawArgs differs by platform, so the flag is read by reflection. e.Cancel is set
                // before the first await, so the WebView sees it when the handler returns.
                var rawType = e.RawArgs.GetType();

                // Check if the property exists (some platforms might not have it)
                if (rawType.GetProperty("IsUserInitiated") != null)
                {
                    isUserInitiated = (bool)rawType.GetProperty("IsUserInitiated")!.GetValue(e.RawArgs)!;
                }

                // 2. Only intercept real user clicks, not internal loads
                if (isUserInitiated)
                {
                    // Stop the WebView from handling this navigation
                    e.Cancel = true;

                    // Route to system browser instead
                    await FileHelper.OpenUrl(e.Url.ToString());
                }
            }
        }
        /// <summary>
        /// Detaches the theme handler added in the constructor.
        /// </summary>
        public void Dispose()
        {
            Application.Current.ActualThemeVariantChanged -= OnThemeChanged;
        }

        public bool IsMatches(MailMessage message)
        {
            bool match = true;
            if (!string.IsNullOrEmpty(FilterText))
            {
                bool fromMatch = message.From?.DisplayName?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true ||
                               message.From?.Address.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true;

                // Addresses are joined with ";", so a filter containing ";" can match across two
                // adjacent addresses.
                bool toMatch = string.Join(";", message.To?.Select(a => a.Address) ?? []).Contains(FilterText, StringComparison.OrdinalIgnoreCase);

                bool subjectMatch = message.Subject?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) == true;

                bool ccMatch = string.Join(";", message.CC?.Select(a => a.Address) ?? []).Contains(FilterText, StringComparison.OrdinalIgnoreCase);
                bool bccMatch = string.Join(";", message.Bcc?.Select(a => a.Address) ?? []).Contains(FilterText, StringComparison.OrdinalIgnoreCase);

                match = fromMatch || toMatch || subjectMatch || ccMatch || bccMatch;
            }
            bool hasAttachment = message.Attachments.Count > 0;

            // This check overrides the text result: with the box ticked, a message without
            // attachments fails even on a text hit.
            if (IsHasAttachmentsChecked && !hasAttachment)
                return false;

            return match;
        }
        partial void OnFilterTextChanged(string value)
        {
            // 1. Cancel the previous sleep timer immediately
            debounceTokenSource?.Cancel();
            // Stored before DebounceTextChange starts, since any LoadMoreCommand it triggers reads
            // this field for its cancellation token.
            debounceTokenSource = new CancellationTokenSource();

            // 2. Start a background task to wait 1 second then apply the filter
            _ = DebounceTextChange(value, debounceTokenSource.Token);
        }
    }
}
