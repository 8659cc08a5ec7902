/*
 * Declares asynchronous lookups that open a PST file by path and return its Aspose FolderInfo
 * entries, split by item kind: mail, contacts, calendar, tasks and notes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;

namespace LanvaTor.Services
{
    public interface IPSTDataService
    {
        Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath);
    }
}
