/*
 * Holds the main window's state: file paths and a demo flag, each exposed as a change-notifying
 * property generated from its field, plus a nested mail view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Helpers;
using LanvaTor.Models;
using LanvaTor.Services;
using TreeksLicensingLibrary2;

namespace LanvaTor.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly ISettingsService _sttingsService;

        [ObservableProperty]
        private string _pstFilePath = "";

        [ObservableProperty]
        private string _mboxFilePath;

        [ObservableProperty]        
        private bool _isDemo;

        [ObservableProperty]
        public MainViewModel _mailView;

        public MainWindowViewModel(ISettingsService settingsService)
        {
            _sttingsService = settingsService;
            // Setting the generated property raises change notification, and the nested view model
            // gets the same settings instance, so both read one settings source.
            MailView = new MainViewModel(settingsService);
        }
    }
}
