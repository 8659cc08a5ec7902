using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Schema;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Aspose.Email;
using Aspose.Email.Storage.Mbox;
using LanvaTor.Models;

namespace LanvaTor.Helpers
{
    /// <summary>
    /// Provides helpers to build mailbox trees, read messages, count items and restyle message HTML.
    /// </summary>
    public static class MBOXHelper
    {
        /// <summary>
        /// Builds and populates the tree structure from the specified mailbox path based on the load type.
        /// </summary>
        /// <param name="mailboxPath">The path to the mailbox directory or file.</param>
        /// <param name="loadType">The type of mailbox (Thunderbird, Mbox, or AppleMail).</param>
        /// <param name="Nodes">The collection to populate with tree nodes.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task CreateTreeNodes(String mailboxPath, String loadType, ObservableCollection<Models.TreeNode> Nodes)
        {
            // Clears first so a reload never appends a second set of roots to an earlier tree.
            Nodes.Clear();

            // loadType is compared ordinally; any value other than "Mbox" or "Thunderbird" falls
            // through to the Apple Mail branch.
            if (loadType == "Mbox")
            {
                // Create root node for Mbox mailbox
                var root = new Models.TreeNode("Mailbox", "folder", "PersonMailRegular", true, false, "", false);
                var mainFolder = new DirectoryInfo(mailboxPath);
                Nodes.Add(root);
                await CreateMboxNode(mainFolder, root);
            }
            else
            {
                Models.TreeNode RootNode;
                if (loadType == "Thunderbird")
                {
                   
                    // Create root node for Thunderbird mailboxes
                    RootNode = new Models.TreeNode("Thunderbird Mailboxes", "folder", "MailAllAccountsRegular", true, false, "", false);
                    Nodes.Add(RootNode);

                    var mbox = new DirectoryInfo(mailboxPath);

                    // Process Thunderbird mailbox structures
                    if (mbox != null && mbox.FullName == mailboxPath)
                    {
                        // Only ImapMail, Mail and Local Folders are treated as profile subfolders;
                        // each child of ImapMail or Mail becomes one account node.
                        foreach (var dir in mbox.EnumerateDirectories())
                        {
                            if (dir.Name == "ImapMail" || dir.Name == "Mail")
                            {
                                foreach (var mailDir in dir.EnumerateDirectories())
                                {
                                    await CreateThunderbirdNode(mailDir, RootNode);
                                }
                            }
                            if (dir.Name == "Local Folders")
                            {
                                await CreateThunderbirdNode(dir, RootNode);
                            }

                        }
                    }
                    // When nothing profile-shaped was found, the selected folder itself is treated
                    // as a mail folder, so pointing directly at an account directory still works.
                    if (RootNode.Nodes.Count <= 0)
                    {
                        mbox = new DirectoryInfo(mailboxPath);
                        await CreateThunderbirdNode(mbox, RootNode);
                    }
                }
                else
                {
                    // Create root node for Apple Mail mailboxes
                    RootNode = new Models.TreeNode("Apple Mail Mailbox", "folder", "PersonMailRegular", true, false, "root", true);
                    Nodes.Add(RootNode);

                    // The reassignment only affects this local copy; callers never see it.
                    loadType = "AppleMail";
                    DirectoryInfo ApplemainFolder = new DirectoryInfo(mailboxPath);
                    // A selected folder that is itself a .mbox bundle becomes a top-level node;
                    // its sibling folders are still scanned below.
                    if(ApplemainFolder.FullName.EndsWith(".mbox") || ApplemainFolder.FullName.EndsWith(".Mbox"))
                        await CreateAppleNode(ApplemainFolder, RootNode);


                    // Only .mbox or .Mbox children are taken; other casings such as .MBOX are
                    // ignored here.
                    foreach (var dir in ApplemainFolder.EnumerateDirectories())
                    {
                        if (dir.Name.EndsWith(".Mbox") || dir.Name.EndsWith(".mbox"))
                        {
                            await CreateAppleNode(dir, RootNode);
                        }
                    }
                }
            }
        }

        private static string[] ext = [".jar", ".json", ".txt", ".dic", ".aff", ".rdf", ".xpi", ".sqlite", ".log", ".db", ".mab", ".ini", ".xml", ".zal", ".js", ".lock", ".html", ".dat", ".wdseml", ".mozmsgs", ".msf"];
        /// <summary>
        /// Recursively creates tree nodes for Thunderbird folders and mbox files.
        /// </summary>
        /// <param name="directoryInfo">The directory to process.</param>
        /// <param name="parentNode">The parent node to attach children to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task CreateThunderbirdNode(DirectoryInfo directoryInfo, Models.TreeNode parentNode)
        {
            // Any I/O failure (access denied, vanished folder) silently drops this subtree and
            // leaves whatever nodes were already added.
            try
            {
                // List top-level mbox files and subdirectories
                List<FileInfo> mboxFiles = [.. directoryInfo.EnumerateFiles().Where(f => string.IsNullOrEmpty(Path.GetExtension(f.Name)))];
                List<DirectoryInfo> subDirectories = [.. directoryInfo.EnumerateDirectories()];

                // Empty folders produce no node at all.
                if (mboxFiles.Count > 0 || subDirectories.Count > 0)
                {
                    // Normalize folder name by removing Thunderbird's .sbd suffix
                    string key = directoryInfo.Name.Replace(".sbd", "");

                    // Check if folder node already exists by key
                    Models.TreeNode folderNode = GetNode(parentNode, key);

                    // Create node folder if it doesnt exist
                    if (folderNode == null)
                    {
                        // A "cur" subfolder marks a maildir-style store; the node then points at
                        // that folder and FetchMessageAsync reads one file per message.
                        string curpath = Path.Combine(directoryInfo.FullName, "cur");
                        if (Directory.Exists(curpath))
                        {
                            folderNode = new Models.TreeNode(key, "cur", curpath, GetIconName(key), true, false, 0, key, false);
                        }
                        else
                        {
                            folderNode = new Models.TreeNode(key, "folder", GetFolderIconName(key), true, false, key, true);
                        }
                        parentNode.Nodes.Add(folderNode);
                    }
                    // Set even when an existing node was reused, so a node created for a plain
                    // mbox file can still expand.
                    folderNode.HasChildren = true;
                    // Process mbox files in the folder
                    foreach (FileInfo file in mboxFiles)
                    {
                        // Each file gets its own node with no duplicate check, so an "Inbox" file
                        // and an "Inbox.sbd" folder yield a folder node "Inbox" holding child
                        // nodes.
                        string SubkeyName = file.Name;
                        
                        Models.TreeNode mboxNode = new Models.TreeNode(SubkeyName, "mbox", file.FullName, GetIconName(SubkeyName), true, false, 0, SubkeyName, false);
                        folderNode.Nodes.Add(mboxNode);
                    }

                    // Process subdirectories recursively
                    foreach (var subDir in subDirectories)
                    {
                        // The cur folder is already represented by its parent node, and .mozmsgs
                        // folders hold search index data, so both are skipped to avoid duplicate
                        // or bogus nodes.
                        if (subDir.Name != "cur" && !subDir.Name.EndsWith(".mozmsgs"))
                        {
                            await CreateThunderbirdNode(subDir, folderNode);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Recursively creates tree nodes for Apple Mail folders and mbox files.
        /// </summary>
        /// <param name="folder">The directory to process.</param>
        /// <param name="parentNode">The parent node to attach children to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task CreateAppleNode(DirectoryInfo folder, Models.TreeNode parentNode)
        {
            // Errors silently drop this bundle and its children.
            try
            {
               
                // Apple Mail keeps the message data in a file named "mbox" inside the bundle.
                string MboxPath = Path.Combine(folder.FullName, "mbox");

                // "Work.partial.mbox" becomes "Work"; the key is also used to find a sibling
                // folder of nested bundles.
                string key = folder.Name.Replace(".mbox", "").Replace(".partial", "");

                Models.TreeNode fileNode = new Models.TreeNode(key, "mbox", MboxPath, GetIconName(key), true, false, 0, "", false);
                parentNode.Nodes.Add(fileNode);

                // Get subdirectories in .mbox
                string[] dirs = Directory.GetDirectories(folder.Parent.FullName, key);

                // Nested mailboxes live in a sibling directory named after the key, next to the
                // bundle rather than inside it, e.g. "Work.mbox" and "Work/Child.mbox".
                if (Directory.Exists(Path.Combine(folder.Parent.FullName, key)))
                {
                    var directory = new DirectoryInfo(Path.Combine(folder.Parent.FullName, key));
                    foreach (var dir in directory.EnumerateDirectories())
                    {
                        if (dir.FullName.EndsWith(".mbox") || dir.FullName.EndsWith(".Mbox"))
                        {
                            await CreateAppleNode(dir, fileNode);
                        }
                    }
                }
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Recursively creates tree nodes for standard mbox folders and files.
        /// </summary>
        /// <param name="folder">The directory to process.</param>
        /// <param name="parentNode">The parent node to attach children to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task CreateMboxNode(DirectoryInfo folder, Models.TreeNode parentNode)
        {
            // Errors, including DirectoryNotFoundException from GetFilesByExtensions, silently
            // drop this subtree.
            try
            {
                // The extension check is case-insensitive; the enumeration is lazy, so Count() and
                // the loop below each enumerate the folder.
                var files = GetFilesByExtensions(folder, ".mbox", ".Mbox", ".mbx", ".mbs");
                if (files.Count() > 0)
                {
                    // Process mbox files directly in the folder
                    foreach (var file in files)
                    {
                        // A file with one of the extensions above always matches this test, so
                        // every filtered file gets a node.
                        if (file.Name.EndsWith("mbox") || file.Name.EndsWith(".mbox") || file.Name.EndsWith(".Mbox")
                                  || file.Name.EndsWith(".mbx") || file.Name.EndsWith(".mbs") || file.Name.EndsWith("Inbox")
                                  || file.Name.EndsWith("inbox") || file.Name.EndsWith("Outbox") || file.Name.EndsWith("outbox")
                                  || file.Name.EndsWith("Sent") || file.Name.EndsWith("sent") || file.Name.EndsWith("Spam")
                                  || file.Name.EndsWith("spam"))
                        {
                            // "Archive.mbx" becomes key "Archive".
                            string key= Path.GetFileNameWithoutExtension(file.Name) ;
                            Models.TreeNode fileNode = new Models.TreeNode(key, "mbox", file.FullName, GetIconName(key), true, false, 0, key, false);
                            parentNode.Nodes.Add(fileNode);
                        }
                    }
                }

                // Process subdirectories recursively
                foreach (var subDir in folder.EnumerateDirectories())
                {
                    string key = subDir.Name.Replace(".sbd", "");
                    // Reuses a node with the same key, so "Foo.sbd" merges into an existing "Foo"
                    // node.
                    Models.TreeNode subFolderNode = GetNode(parentNode, key);
                    if (subFolderNode == null)
                    {
                        subFolderNode = new Models.TreeNode(key, "folder", GetFolderIconName(key), true, false, key, true);
                        parentNode.Nodes.Add(subFolderNode);
                    }
                    else
                    {
                        subFolderNode.HasChildren = true;
                    }
                    // Recursion happens even for empty folders, so empty folder nodes stay in the
                    // tree.
                    await CreateMboxNode(subDir, subFolderNode);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Searches the direct children of a node for a tree node by key.
        /// </summary>
        /// <param name="node">The node to start the search from.</param>
        /// <param name="key">The key to search for.</param>
        /// <returns>The matching tree node, or null if not found.</returns>
        public static Models.TreeNode GetNode(Models.TreeNode node, string key)
        {
            // Only the node's direct children are checked; the node itself and deeper
            // descendants are never matched.
            var foundNode = node.Nodes.FirstOrDefault(n => n.Key == key);
            return foundNode;

        }

        /// <summary>
        /// Determines the icon name based on the folder name.
        /// </summary>
        /// <param name="folder">The folder name to evaluate.</param>
        /// <returns>The name of the icon to use.</returns>
        public static string GetIconName(String folder)
        {
            string iconName = "FolderRegular";
            try
            {
                // Lowercased with the current culture; the first match in this order wins, e.g.
                // "Sent Inbox" gets the inbox icon.
                string folderName = folder.ToLower();
                if (folderName.Contains("all mail"))
                {
                    iconName = "MailAllRegular";
                }
                else if (folderName.Contains("inbox"))
                {
                    iconName = "MailInboxRegular";
                }
                else if (folderName.Contains("sent")) 
                {
                    iconName = "SendRegular";
                }
                else if (folderName.Contains("outbox"))
                {
                    iconName = "MailOutboxRegular";
                }
                else if (folderName.Contains("drafts"))
                {
                    iconName = "DraftsRegular";
                }
                else if (folderName.Contains("deleted items") || folderName.Contains("trash"))
                {
                    iconName = "DeleteRegular";
                }
                else if (folderName.Contains("junk e-mail"))
                {
                    iconName = "FolderJunkRegular";
                }
                else if (folderName.Contains("contacts"))
                {
                    iconName = "ContactsRegular";
                }
                else if (folderName.Contains("calendar"))
                {
                    iconName = "CalendarRegular";
                }
                else if (folderName.Contains("tasks"))
                {
                    iconName = "TaskListRegular";
                }
                else if (folderName.Contains("notes"))
                {
                    iconName = "NoteRegular";
                }
                else if (folderName.Contains("journals"))
                {
                    iconName = "NotebookRegular";
                }
                else
                {
                    iconName = "FolderRegular";
                }
            }
            catch (Exception) { }
            return iconName;
        }

        /// <summary>
        /// Determines the icon name for a folder based on its type (domain or other).
        /// </summary>
        /// <param name="folderName">The folder name to evaluate.</param>
        /// <returns>The name of the icon to use.</returns>
        public static string GetFolderIconName(string folderName)
        {
            // Trimmed so padded names still match the domain pattern or "Local Folders" exactly.
            folderName=folderName.Trim();
            // Thunderbird names IMAP account folders after the server, e.g. "imap.example.com", so
            // a domain-shaped name gets the account icon.
            if (IsDomainOrSubdomain(folderName))
            {
                return "PersonMailRegular";
            }
            else if (folderName == "Local Folders")
            {
                return "FolderBriefcaseRegular";
            }
            return "FolderRegular";
        }

        /// <summary>
        /// Retrieves files from a directory that match specified extensions.
        /// </summary>
        /// <param name="dir">The directory to search.</param>
        /// <param name="extensions">The file extensions to filter by.</param>
        /// <returns>An enumerable of matching FileInfo objects.</returns>
        public static IEnumerable<FileInfo> GetFilesByExtensions(DirectoryInfo dir, params string[] extensions)
        {
            if (dir == null)
                throw new ArgumentNullException(nameof(dir));
            if (extensions == null)
                throw new ArgumentNullException(nameof(extensions));

            // Throws rather than returning empty; callers catching exceptions lose the whole
            // folder.
            if (!dir.Exists)
                throw new DirectoryNotFoundException($"Directory not found: {dir.FullName}");

            // Normalize extensions for case-insensitive comparison
            var normalizedExtensions = extensions.Select(e => e.ToUpperInvariant()).ToHashSet();

            return dir.EnumerateFiles()
                .Where(f => normalizedExtensions.Contains(f.Extension.ToUpperInvariant()));
        }

        /// <summary>
        /// Checks if a collection of tree nodes contains a node with the specified key.
        /// </summary>
        /// <param name="nodes">The collection of nodes to search.</param>
        /// <param name="key">The key to search for.</param>
        /// <returns>True if the key is found, otherwise false.</returns>
        /// <exception cref="ArgumentNullException">Thrown if nodes is null.</exception>
        /// <exception cref="ArgumentException">Thrown if key is null or empty.</exception>
        public static bool ContainsKey(IEnumerable<Models.TreeNode> nodes, string key)
        {
            if (nodes == null)
                throw new ArgumentNullException(nameof(nodes));
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            // Ordinal match: keys differing only in case are not found.
            return nodes.Any(node => string.Equals(node.Key, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Asynchronously loads a specific email message from a Thunderbird or Apple Mail container.
        /// </summary>
        /// <param name="node">The tree node containing the file and tag metadata.</param>
        /// <param name="entryId">The index of the entry to load.</param>
        /// <returns>A task containing the loaded MailMessage object, or null if not found.</returns>
        public static async Task<Aspose.Email.MailMessage> FetchMessageAsync(Models.TreeNode node, int entryId)
        {
            // Maildir or Thunderbird CUR folder-based individual file reads
            if (node.Tag == "cur")
            {
                // entryId is a position in file enumeration order, which is not guaranteed stable,
                // so it must come from the same ordering used when listing; out of range yields
                // null.
                var folder = new DirectoryInfo(node.File);
                var file = await Task.Run(() => folder.EnumerateFiles().Skip(entryId).FirstOrDefault());
                if (file == null)
                    return null;
                MailMessage message = Aspose.Email.MailMessage.Load(file?.FullName, new Aspose.Email.EmlLoadOptions());
                return message;
            }

            // Open Thunderbird and Apple Mail container stream files
            using (var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Create the storage reader off-thread
                using var Mbox = await Task.Run(() => MboxStorageReader.CreateReader(fileStream, new MboxLoadOptions()));

                // Retrieve target message
                return await Task.Run(() => Mbox.EnumerateMessages().Skip(entryId).FirstOrDefault());
            }
        }


        /// <summary>
        /// Asynchronously loads a specific email message and extracts its attachment collection from a Thunderbird or Apple Mail container.
        /// </summary>
        /// <param name="node">The tree node containing the file and tag metadata.</param>
        /// <param name="entryId">The index of the entry containing the requested message.</param>
        /// <returns>A task containing the collection of attachments, or an empty collection if not found.</returns>
        public static async Task<IEnumerable<Aspose.Email.Attachment>> FetchAttachmentsAsync(Models.TreeNode node, int entryId)
        {
           // Maildir or Thunderbird CUR folder-based individual file reads
            if (node.Tag == "cur")
            {
                 var folder = new DirectoryInfo(node.File);
                 // Same positional lookup as FetchMessageAsync; both must agree for attachments to
                 // match the shown message.
                 var file = await Task.Run(() => folder.EnumerateFiles().Skip(entryId).FirstOrDefault());
                 MailMessage message = Aspose.Email.MailMessage.Load(file?.FullName, new Aspose.Email.EmlLoadOptions());
                 return message.Attachments;
            }
            else
            {
                // Open Thunderbird and Apple Mail container stream files
                using (var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Create the storage reader off-thread
                    using var Mbox = await Task.Run(() => MboxStorageReader.CreateReader(fileStream, new MboxLoadOptions()));

                    // Retrieve target message
                    MailMessage message = await Task.Run(() => Mbox.EnumerateMessages().Skip(entryId).FirstOrDefault());

                    // Return the collection of attachments
                    if (message == null)
                        return Array.Empty<Aspose.Email.Attachment>();
                    // Attachments are returned after the reader and stream are disposed.
                    return message.Attachments;
                }
            }
        }
         
        /// <summary>
        /// Converts an HTML string to a dark theme version by replacing all background, foreground, and border colors.
        /// </summary>
        /// <param name="html">The original HTML content.</param>
        /// <param name="backgroundColor">The new background color to apply.</param>
        /// <param name="foregroundColor">The new foreground color to apply.</param>
        /// <param name="borderColor">The new border color to apply.</param>
        /// <returns>The HTML string with a dark theme.</returns>
        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor, string borderColor)
        {
            // Return a default HTML structure for empty input
            if (string.IsNullOrEmpty(html))
            {
                // Empty input returns a themed empty page before the colors are checked, so null
                // colors are not rejected here.
                return $"<html><body style=\"background-color: {backgroundColor};\"></body></html>";
            }

            // Validate color parameters
            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor) || string.IsNullOrEmpty(borderColor))
            {
                throw new ArgumentException("Background, foreground, and border colors cannot be null or empty.");
            }

            // Ensure HTML wrapper
            bool hasHtmlTag = Regex.IsMatch(html, @"(?i)<html[^>]*>", RegexOptions.Compiled);
            bool hasBodyTag = Regex.IsMatch(html, @"(?i)<body[^>]*>", RegexOptions.Compiled);
            // Wraps when either tag is missing, so a fragment with body but no html tag ends up
            // with nested body tags.
            if (!hasHtmlTag || !hasBodyTag)
            {
                html = "<html><body>" + html + "</body></html>";
            }

            // Replace inline style properties more robustly
            // 1. Background-color and background (including shorthand)
            html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)background(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1background-color:{backgroundColor}!important;", RegexOptions.Compiled);
            // 2. Color
            html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)color:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1color:{foregroundColor}!important;", RegexOptions.Compiled);
            // 3. Border-color and border
            html = Regex.Replace(html, @"(?i)(<[^>]+style=[""'][^""']*?)border(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)", $"$1border-color:{borderColor}!important;", RegexOptions.Compiled);

            // Handle bgcolor, color attributes
            html = Regex.Replace(html, @"(?i)(<[^>]+)(bgcolor=[""'][^""']*[""'])", $"$1style=\"background-color:{backgroundColor}!important;\"", RegexOptions.Compiled);
            // Also matches the "color=" tail of "bgcolor=" that survived the previous replacement.
            html = Regex.Replace(html, @"(?i)(<[^>]+)(color=[""'][^""']*[""'])", $"$1style=\"color:{foregroundColor}!important;\"", RegexOptions.Compiled);

            // Process all existing inline styles to ensure colors are replaced
            html = Regex.Replace(html, @"(?i)(<[^>]+)(style=[""'][^""']*[""'])", m =>
            {
                string prefix = m.Groups[1].Value;
                string styleAttr = m.Groups[2].Value;
                // Extract style content and split properties
                string[] styleParts = styleAttr.Substring(7, styleAttr.Length - 8).Split(';');
                List<string> newStyle = new List<string>();
                foreach (string part in styleParts)
                {
                    // Values holding a colon, such as url(http:...), split into more than two
                    // parts and are kept unchanged.
                    string[] keyValue = part.Split(':');
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0].Trim().ToLower();
                        string value = keyValue[1].Trim();
                        if (key == "background-color" || key == "background")
                        {
                            newStyle.Add($"background-color:{backgroundColor}!important");
                        }
                        else if (key == "color")
                        {
                            newStyle.Add($"color:{foregroundColor}!important");
                        }
                        else if (key == "border-color" || key == "border")
                        {
                            newStyle.Add($"border-color:{borderColor}!important");
                        }
                        else
                        {
                            newStyle.Add(part); // Preserve other properties
                        }
                    }
                    else
                    {
                        newStyle.Add(part); // Preserve malformed or empty properties
                    }
                }
                return $"{prefix}style=\"{string.Join(";", newStyle)}\"";
            }, RegexOptions.Compiled);

            // Add comprehensive CSS for dark theme with !important for all elements, including h1-h6
            html = Regex.Replace(html, @"(?i)<head[^>]*>", m =>
            {
                string newStyle = $"{m.Value}<style>body, table, td, tr, p, div, span, a, h1, h2, h3, h4, h5, h6 {{ background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important; }}</style>";
                return newStyle;
            }, RegexOptions.Compiled);

            // Apply dark theme to root elements with !important
            html = Regex.Replace(html, @"(?i)(<html[^>]*)", $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<body[^>]*)", $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"", RegexOptions.Compiled);

            // Apply to common container elements with !important
            string containerStyle = $"style=\"background-color:{backgroundColor}!important;color:{foregroundColor}!important;border-color:{borderColor}!important;\"";
            // Self-closing or attribute-free tags both match; "/>" gets the style after the slash.
            html = Regex.Replace(html, @"(?i)(<table[^>]*)>", $"$1 {containerStyle}>", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<td[^>]*)>", $"$1 {containerStyle}>", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<tr[^>]*)>", $"$1 {containerStyle}>", RegexOptions.Compiled);
            // Headings get no background so they inherit the container's.
            html = Regex.Replace(html, @"(?i)(<h[1-6][^>]*)>", $"$1 style=\"color:{foregroundColor}!important;border-color:{borderColor}!important;\">", RegexOptions.Compiled);

            return html;
        }

        /// <summary>
        /// Determines whether the specified string is a domain or subdomain.
        /// </summary>
        /// <param name="input">The string to check.</param>
        /// <returns>True if the string is a domain or subdomain; otherwise, false.</returns>
        public static bool IsDomainOrSubdomain(string input)
        {
            // Regular expression to match domain and subdomain formats
            string pattern = @"^(?!.*\.\.)(?!.*\.$)([a-zA-Z0-9-]+\.)*[a-zA-Z0-9-]+\.[a-zA-Z]{2,}$";
            return Regex.IsMatch(input, pattern);
        }

        /// <summary>
        /// Asynchronously loads the email count for the given tree node and its child nodes recursively.
        /// </summary>
        /// <param name="Node">The root tree node to evaluate and count emails from.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public static async Task LoadCountAsync(Models.TreeNode? Node)
        {
            // A null node is ignored, so callers can pass an unselected node.
            if (Node != null)
            {
                // Create a collection to hold all count evaluation tasks
                List<Task> tasks = new List<Task>();

                // Process current node count computation on a background thread
                tasks.Add(Task.Run(() => ProcessNode(Node)));

                // Recursively queue child processing for concurrent execution
                foreach (Models.TreeNode childNode in Node.Nodes)
                {
                    // Child calls start immediately and recurse themselves, so the whole tree is
                    // counted in parallel.
                    tasks.Add(LoadCountAsync(childNode));
                }

                // Wait until all queued evaluations complete concurrently
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Processes an individual tree node to calculate the email message count based on its path.
        /// </summary>
        /// <param name="node">The tree node containing tag metadata and file location details.</param>
        private static void ProcessNode(Models.TreeNode node)
        {
            // Skip folder nodes without file metadata
            if (node.Tag != "folder" && !string.IsNullOrEmpty(node.File))
            {
                if (node.Tag == "cur")
                {
                    // Read file count directly from filesystem for maildir folders
                    var folder = new DirectoryInfo(node.File);
                    // Counts every file in the cur folder, which matches the positional indexing
                    // used when fetching.
                    node.Count = folder.GetFiles().Length;
                    node.IsCountVisible = true;
                }
                else
                {
                    // Open Thunderbird and Apple Mail message container stream
                    using (var fileStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Create and read the storage reader container
                        using (var reader = MboxStorageReader.CreateReader(fileStream, new MboxLoadOptions()))
                        {
                            // Count and visibility are set from a pool thread; UI binding must
                            // tolerate off-thread property changes.
                            node.Count = reader.GetTotalItemsCount();
                            node.IsCountVisible = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asynchronously exports a message and its attachments to a PDF stream using the PDF helper.
        /// </summary>
        /// <param name="message">The email message to convert and export.</param>
        /// <param name="stream">The target destination stream for the generated PDF.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static async Task SaveAsPDF(MailMessage message, Stream stream)
        {
            await PdfHelper.SaveAsPdfAsync(message, stream);
        }
    }
}
