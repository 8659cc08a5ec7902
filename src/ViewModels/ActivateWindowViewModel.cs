/*
 * Holds the activation window's bindable state: a prompt message and a serial number that starts
 * empty, both exposed as generated change-notifying properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanvaTor.ViewModels
{
    internal partial class ActivateWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _actvationMessage = "Activate purchased license";

        [ObservableProperty]
        private string _serialNumber = "";

        public ActivateWindowViewModel()
        {
        }
    }
}
