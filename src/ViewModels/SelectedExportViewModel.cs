/*
 * Holds the choices for exporting a chosen set of messages. These are a file-naming template, a
 * destination folder picked through a dialog, and an export format set from a command parameter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Helpers;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanvaTor.ViewModels
{
    public partial class SelectedExportViewModel : ViewModelBase
    {
        /// <summary>
        /// The first entry, "Subject", becomes the default SelectedConvention in the constructor.
        /// </summary>
        public List<string> NameTemplates { get; set; } =
            new()
            {
                "Subject",
                "Subject+Date(YYYY-MM-DD)",
                "Subject+Date(DD-MM-YYYY)",
                "Date(YYYY-MM-DD)+Subject",
                "From+Subject+Date(DD-MM-YYYY)",
                "From+Subject+Date(YYYY-MM-DD)",
                "Date(DD-MM-YYYY)+From+Subject",
                "Date(YYYY-MM-DD)+From+Subject",
                "Unique Id"
            };


        /// <summary>
        /// The constructor replaces this with the list it is given, so the caller's own list
        /// instance is held here.
        /// </summary>
        public List<MailMessage> Messages = new();

        [ObservableProperty]
        public partial string? SelectedConvention { get; set; }

        [ObservableProperty]
        public partial string DestinationPath { get; set; }

        [ObservableProperty]
        public partial string ExportFormat { get; set; }

        public SelectedExportViewModel(List<MailMessage> messages)
        {
            SelectedConvention = NameTemplates.FirstOrDefault();
            Messages = messages;
        }

        [RelayCommand]
        public async void DestinationPathFolder()
        {
            var dialog = new OpenFolderDialog();
            // Uses App.TopLevel as the dialog owner when it is a Window. A cancelled dialog gives
            // a null or empty result, which leaves DestinationPath unchanged.
            var result = await dialog.ShowAsync(App.TopLevel as Window);
            if (!string.IsNullOrEmpty(result))
            {
                DestinationPath = result;
            }
        }

        [RelayCommand]
        public void ExportOptionChanged(string exportOption)
        {
            // The format string arrives as the command parameter from the view.
            ExportFormat = exportOption;
        }
    }
}
