/*
 * Holds the observable activation prompt text and the serial number used for online license
 * activation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
#pragma warning disable CA1416
namespace LanvaTor.ViewModels
{
    partial class OnlineLicenseViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _actvationMessage = "Activate purchased license";

        [ObservableProperty]
        private string _serialNumber = "";
    }
}
