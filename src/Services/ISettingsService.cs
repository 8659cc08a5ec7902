/*
 * Declares asynchronous loading and saving of the last opened account and of a list of recent
 * accounts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanvaTor.Services
{
    public interface ISettingsService
    {
        Task<Account> GetLastOpenedAccountAsync();
        Task SaveLastOpenedAccountAsync(Account account);

        Task<List<Account>> GetRecentAccountsAsync();
        /// <summary>
        /// Takes the whole list at once rather than a single account.
        /// </summary>
        Task SaveRecentAccountAsync(List<Account> recentAccounts);
    }
}
