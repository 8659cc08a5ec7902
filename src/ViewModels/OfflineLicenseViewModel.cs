/*
 * Holds observable state for offline license activation: a preset contact address, a hardware ID,
 * a license file path, and flags that record whether the ID or address was copied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanvaTor.Helpers;
#pragma warning disable CA1416
namespace LanvaTor.ViewModels
{
    partial class OfflineLicenseViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _activationEmail = "activation@vendor-support.example";

        [ObservableProperty]
        private string _hardwareID = "";

        [ObservableProperty]
        private string _licenseFilePath = "";

        [ObservableProperty]
        private bool _isHardwareIDCopied = false;

        [ObservableProperty]
        private bool _isActivationEmailCopied = false;
    }
}
