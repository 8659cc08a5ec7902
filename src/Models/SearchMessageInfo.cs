/*
 * Wraps a MailMessage for a search result list. It adds a checkable IsChecked flag and an icon
 * chosen once, at construction, from whether the message has attachments.
 */
using Aspose.Email;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LanvaTor.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace LanvaTor.Models
{
    public partial class SearchMessageInfo : ViewModelBase
    {
        public MailMessage Message { get; set; }

        [ObservableProperty]
        public partial bool IsChecked { get; set; }
        /// <summary>
        /// Rebuilt from Message.To on each read, joining the addresses with semicolons.
        /// </summary>
        public string DisplayTo { get => string.Join(";", Message.To.Select(a => a.Address)); }
        public StreamGeometry Icon { get; set; }

        public SearchMessageInfo(MailMessage message)
        {
            Message = message;
            IsChecked = false;
            SetIcon();
        }

        /// <summary>
        /// Looks the name up in the application's resources. If no application is running or the
        /// resource is not a StreamGeometry, Icon stays unset.
        /// </summary>
        private void SetIcon()
        {
            string resouceName;
            if (Message.Attachments.Count > 0)
                resouceName = "MailReadAttachRegular";

            else
                resouceName = "MailReadRegular";

            if (Application.Current?.TryFindResource(resouceName, out var iconResource) == true &&
                iconResource is StreamGeometry icon)
            {
                Icon = icon;
            }
        }
    }
}
