/*
 * Keeps the last opened account, plus a most-recent-first list of up to five accounts, in a JSON
 * file under the user's local application data folder. The file is read once, in the constructor,
 * into _settings. Every save method edits that in-memory object and then rewrites the whole file.
 * Reading and writing both swallow exceptions, so a missing, corrupt or unwritable file leaves the
 * app running on defaults or with unsaved changes. The Task-returning methods finish
 * synchronously.
 */
using Avalonia.Platform;
using LanvaTor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace LanvaTor.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly string _settingsFilePath;
        private AppSettings _settings;
        private const int MAX_RECENT_ACCOUNTS = 5;

        public SettingsService()
        {
            // Create settings directory in user's local AppData folder
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appFolderPath = Path.Combine(appDataPath, "LanvaTor");
            Directory.CreateDirectory(appFolderPath);

            _settingsFilePath = Path.Combine(appFolderPath, "settings.json");
            LoadSettings();
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    // A JSON literal null deserializes to null, so that case also falls back to
                    // defaults.
                    _settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
                else
                {
                    _settings = new AppSettings();
                }
            }
            catch (Exception)
            {
                _settings = new AppSettings();
            }
        }

        private void SaveSettings()
        {
            try
            {
                // Account.Password is left out of this JSON; it is kept in memory for this run only.
                var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Never yields null: with no saved account it returns a new Account with every field
        /// unset.
        /// </summary>
        public Task<Account?> GetLastOpenedAccountAsync()
        {
            return Task.FromResult<Account?>(_settings.LastOpenedAccount ?? new Account());
        }

        /// <summary>
        /// Hands out the same list instance held in _settings, so changes a caller makes to it
        /// alter the in-memory settings directly.
        /// </summary>
        public Task<List<Account>> GetRecentAccountsAsync()
        {
            return Task.FromResult<List<Account>>(_settings.RecentAccounts);
        }

        public Task SaveLastOpenedAccountAsync(Account account)
        {
            _settings.LastOpenedAccount = account;

            // Accounts are matched by Username and Host only; Port is ignored. The passed object
            // replaces any stored match and goes to the front.
            var existingAccount = _settings.RecentAccounts.FirstOrDefault(a =>
                a.Username == account.Username && a.Host == account.Host);

            if (existingAccount == null)
            {
                _settings.RecentAccounts.Insert(0, account);
            }
            else
            {
                _settings.RecentAccounts.Remove(existingAccount);
                _settings.RecentAccounts.Insert(0, account);
            }

            // Each call adds at most one entry, so removing one keeps the cap. A sixth account
            // pushes the oldest one, at index 5, out.
            if (_settings.RecentAccounts.Count > MAX_RECENT_ACCOUNTS)
            {
                _settings.RecentAccounts.RemoveAt(_settings.RecentAccounts.Count - 1);
            }

            SaveSettings();
            return Task.CompletedTask;

        }

        public Task SaveRecentAccountAsync(List<Account> recentAccounts)
        {
            // Copied first: the caller may pass back the live list from GetRecentAccountsAsync.
            recentAccounts = recentAccounts.ToList();
            _settings.RecentAccounts.Clear();
            _settings.RecentAccounts.AddRange(recentAccounts);
            // Keeps the first five accounts in the caller's order; seven accounts, for example,
            // are cut to the first five.
            while (_settings.RecentAccounts.Count > MAX_RECENT_ACCOUNTS)
            {
                _settings.RecentAccounts.RemoveAt(_settings.RecentAccounts.Count - 1);
            }
            SaveSettings();
            return Task.CompletedTask;
        }
    }

    public class AppSettings
    {
        public Account? LastOpenedAccount { get; set; }
        public List<Account> RecentAccounts { get; set; } = new List<Account>();
    }
    /// <summary>
    /// Password is kept next to the other connection details in memory, but never saved.
    /// </summary>
    public class Account
    {
        public string? Username { get; set; }
        [JsonIgnore]
        public string? Password { get; set; }
        public string? Host { get; set; }
        public int Port { get; set; }
    }
}
