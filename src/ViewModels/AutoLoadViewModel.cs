/*
 * Drives a source-selection screen: three check flags mark the chosen mailbox source type,
 * LoadType records its name, and a folder-picker command stores the picked folder's local path in
 * MboxFilePath. LoadTypeChanged sets the three flags together, so after any recognised string
 * exactly one of them is true.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;

namespace LanvaTor.ViewModels
{
    internal partial class AutoLoadViewModel : ViewModelBase
    {
        [ObservableProperty] private bool isMboxChecked = false;
        /// <summary>
        /// These defaults match LoadType's initial value, so the matching option shows as selected
        /// before any command runs.
        /// </summary>
        [ObservableProperty] private bool isThunderbirdChecked = true;
        [ObservableProperty] private bool isAppleChecked = false;

        [ObservableProperty]
        public string loadType = "Thunderbird";

        [ObservableProperty]
        public string? mboxFilePath;

        [ObservableProperty]
        private bool isLoading;

        [RelayCommand]
        public async void BrowseFolder()
        {
            // Get the main window
            var mainWindow = (Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow != null)
            {
                var storageProvider = mainWindow.StorageProvider;
                // The method returns to its caller at this await, and MboxFilePath is only set
                // later, once the picker closes.
                var folders = await storageProvider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions
                    {
                        Title = "Select Folder Containing Email Files",
                        AllowMultiple = false
                    });

                // A null or empty result leaves MboxFilePath at its previous value.
                if (folders != null && folders.Any())
                {
                    MboxFilePath = folders.First().Path.LocalPath;
                }
            }
        }

        [RelayCommand]
        public void LoadTypeChanged(string loadType)
        {
            if (!string.IsNullOrEmpty(loadType))
            {
                switch (loadType)
                {
                    case "Mbox":
                        IsMboxChecked = true;
                        IsThunderbirdChecked = false;
                        IsAppleChecked = false;
                        break;
                    case "Thunderbird":
                        IsMboxChecked = false;
                        IsThunderbirdChecked = true;
                        IsAppleChecked = false;
                        break;
                    case "AppleMail":
                        IsMboxChecked = false;
                        IsThunderbirdChecked = false;
                        IsAppleChecked = true;
                        break;
                }
                // An unrecognised non-empty string falls through the switch, so LoadType changes
                // while the flags keep their old values; null or empty input changes nothing.
                LoadType = loadType;
            }
        }

    }
}
