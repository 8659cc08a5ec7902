using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;

namespace LanvaTor.ViewModels
{
    public partial class AboutWindowViewModel : ViewModelBase
    {
        // Version Text
        [ObservableProperty]
        private string _productName = "Thunderbird to Outlook Converter";

        /// <summary>
        /// The source generator turns each underscored field into a public property without the
        /// underscore (Version here) that raises change notification when it is set.
        /// </summary>
        [ObservableProperty]
        private string _version = "6.7.0";

        [ObservableProperty]
        private string _copyright = "© 2025 NordeLix Software (P) LTD. All rights reserved";

        public AboutWindowViewModel()
        {
        }

        // Link to the website
        [RelayCommand]
        public void WebsiteTileClicked(object sender)
        {
            try
            {
                // Open product page
                var url = "https://www.nordelix.example";

                // Use ProcessStartInfo with shell execute
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // Without UseShellExecute, Process.Start on .NET Core would try to run the address
                // as an executable file; with it, the shell resolves the registered handler for
                // the scheme.
                Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        // Mail to sales
        [RelayCommand]
        public void SalesTileClicked(object sender)
        {
            try
            {
                var emailId = "sales@nordelix.example";
                // Prefixing the address with the mailto scheme makes the shell route it to the
                // default mail handler instead of treating it as a file path.
                string url = $"mailto:{emailId}";

                // Use ProcessStartInfo with shell execute
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        // Mail to support
        [RelayCommand]
        public void SupportTileClicked(object sender)
        {
            try
            {
                var emailId = "support@nordelix.example";
                string url = $"mailto:{emailId}";

                // Use ProcessStartInfo with shell execute
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        // Handle hyperlink clicks in About section
        [RelayCommand]
        private void OpenLink(string link)
        {
            // Only null is skipped here; an empty or malformed string still reaches Process.Start,
            // and any exception it throws is swallowed below.
            if (link != null)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = link,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
                catch (Exception)
                {
                }
            }
        }


    }
}
