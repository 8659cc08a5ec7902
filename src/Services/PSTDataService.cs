/*
 * Reads an Outlook PST file and sorts the folders under its root into email, calendar, contact,
 * task and note lists. Each Get method opens the file read-only on its own stream, loads it with
 * PersonalStorage and filters what RootFolder.EnumerateFolders yields. It disposes both before
 * returning, so no file handle stays open between calls. The filters are independent, so one
 * folder can land in several lists, for example a folder whose name contains both "Calendar" and
 * "Tasks". None of the methods awaits anything, so all the work runs on the caller's thread before
 * the task is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Aspose.Email.Storage.Pst;
using Aspose.Email;
using Aspose.Email.Mapi;
using Avalonia;
using LanvaTor.Models;

namespace LanvaTor.Services
{
    public class PSTDataService : IPSTDataService
    {
        /// <summary>
        /// Folder names left out of the email list by exact, case-sensitive match. The constructor
        /// fills this list and only GetEmailFoldersAsync reads it.
        /// </summary>
        private List<string> TFolders;

        public async Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath)
        {
            IEnumerable<FolderInfo> folders;
            List<FolderInfo> emailFolders = new List<FolderInfo>();
            // FileShare.Read lets other readers keep the file open while this method reads it.
            using (FileStream stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage pst = PersonalStorage.FromStream(stream))
            {
                folders = pst.RootFolder.EnumerateFolders();
                foreach (var folder in folders)
                {
                    if (!TFolders.Contains(folder.DisplayName))
                    {
                        // An empty ContainerClass is accepted as well, so folders with no class
                        // set count as mail unless the name check below rejects them.
                        if (folder.ContainerClass == "IPF.Note" || folder.ContainerClass == "IPF.Imap" || folder.ContainerClass == "")
                        {
                            // These substring tests are case-sensitive. A mail folder named
                            // "Project Notes" is dropped, while one named "notes" is kept.
                            if (!folder.DisplayName.Contains("Contacts") && !folder.DisplayName.Contains("Calendar") && !folder.DisplayName.Contains("Tasks") && !folder.DisplayName.Contains("Notes") && !folder.DisplayName.Contains("Journal"))
                            {
                                emailFolders.Add(folder);
                            }
                        }
                    }
                }
            }
            return emailFolders;
        }

        public async Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath)
        {
            IEnumerable<FolderInfo> events;
            List<FolderInfo> calenderEvents = new List<FolderInfo>();
            using (FileStream stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage pst = PersonalStorage.FromStream(stream))
            {
                events = pst.RootFolder.EnumerateFolders();
                foreach (var eventFolder in events)
                {
                    // A folder matches by its class or by a "Calendar" substring in its name, so a
                    // folder of another class with that word in its name is included too.
                    if (eventFolder.ContainerClass == "IPF.Appointment" || eventFolder.DisplayName.Contains("Calendar"))
                    {
                        calenderEvents.Add(eventFolder);
                    }
                }
            }
            return calenderEvents;
        }

        public async Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath)
        {
            IEnumerable<FolderInfo> contacts;
            List<FolderInfo> contactFolder = new List<FolderInfo>();
            using (FileStream stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage pst = PersonalStorage.FromStream(stream))
            {
                contacts = pst.RootFolder.EnumerateFolders();
                foreach (var eventFolder in contacts)
                {
                    // Same rule as the calendar filter, keyed on IPF.Contact or a "Contacts"
                    // substring.
                    if (eventFolder.ContainerClass == "IPF.Contact" || eventFolder.DisplayName.Contains("Contacts"))
                    {
                        contactFolder.Add(eventFolder);
                    }
                }
            }
            return contactFolder;
        }

        public async Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath)
        {
            IEnumerable<FolderInfo> tasks;
            List<FolderInfo> taskFolders = new List<FolderInfo>();
            using (FileStream stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage pst = PersonalStorage.FromStream(stream))
            {
                tasks = pst.RootFolder.EnumerateFolders();
                foreach (var taskFolder in tasks)
                {
                    // Same rule again, keyed on IPF.Task or a "Tasks" substring. Like the others,
                    // it does not consult TFolders.
                    if (taskFolder.ContainerClass == "IPF.Task" || taskFolder.DisplayName.Contains("Tasks"))
                    {
                        taskFolders.Add(taskFolder);
                    }
                }
            }
            return taskFolders;
        }

        public async Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath)
        {
            IEnumerable<FolderInfo> notes;
            List<FolderInfo> noteFolders = new List<FolderInfo>();
            using (FileStream stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PersonalStorage pst = PersonalStorage.FromStream(stream))
            {
                notes = pst.RootFolder.EnumerateFolders();
                foreach (var noteFolder in notes)
                {
                    // Notes folders match on IPF.StickyNote or a case-sensitive "Notes" substring.
                    if (noteFolder.ContainerClass == "IPF.StickyNote" || noteFolder.DisplayName.Contains("Notes"))
                    {
                        noteFolders.Add(noteFolder);
                    }
                }
            }
            return noteFolders;
        }

        /// <summary>
        /// Only GetEmailFoldersAsync consults this list; the other folder queries ignore it.
        /// </summary>
        public PSTDataService()
        {
            TFolders = new List<string>
            {
                "Local Failures", "Quick Step Settings", "RSS Feeds", "Sync Issues",
                "Yammer Root", "Conflicts", "Server Failures", "Clutter",
                "Conversation Action Settings", "Files", "PersonMetadata"
            };
        }
    }
}
