/*
 * Prepares one search result for preview by taking its message, deriving display info through the
 * color mapper, and copying the attachments for binding.
 */
using Aspose.Email;
using LanvaTor.Helpers;
using LanvaTor.Models;
using System.Collections.ObjectModel;

namespace LanvaTor.ViewModels
{
    public class MessagePreviewViewModel : ViewModelBase
    {
        public MailMessage Message { get; set; }

        public MessageInfo MessageInfo { get; set; }

        /// <summary>
        /// The constructor replaces this empty collection with a new one, so bindings should read
        /// it after construction.
        /// </summary>
        public ObservableCollection<Attachment> Attachments = [];
        
        public MessagePreviewViewModel(SearchMessageInfo messageInfo, EmailColorMapper colorMapper)
        {
                Message = messageInfo.Message;
                MessageInfo = MessageInfo.FromMailMessage(messageInfo.Message, colorMapper);
                Attachments = new ObservableCollection<Attachment>(Message.Attachments);
        }
    }
}
