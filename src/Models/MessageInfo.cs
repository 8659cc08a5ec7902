/*
 * Flattens an Aspose MailMessage into the fields that a message list and a detail pane bind to.
 * The three FromMailMessage overloads fill the same fields and differ only in the id they record.
 * An int goes to EntryId, a string goes to MessageId with EntryId at 0, and the two-argument form
 * sets EntryId to 0 and leaves MessageId null. RandomColor comes from the caller's
 * EmailColorMapper for the sender address, or for an empty string when there is no sender.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanvaTor.Helpers;
using LanvaTor.ViewModels;

namespace LanvaTor.Models
{
    public class MessageInfo
    {
        public required string SenderName { get; set; }
        public required string SenderEmail { get; set; }
        public required string DisplayTo { get; set; }
        public required string Subject { get; set; }
        public required int EntryId { get; set; }
        public string? MessageId { get; set; }
        public required string Body { get; set; }
        public required string BodyHtml { get; set; }
        public required bool HasAttachment { get; set; }
        public required bool IsRead { get; set; }
        public SolidColorBrush RandomColor { get; set; }
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Recomputed on each read from SenderName, so it follows later changes to that property.
        /// </summary>
        public string Initials => GetInitials(SenderName);

        /// <summary>
        /// A name N with address A gives "N &lt;A&gt;". When the factory fell back to the address
        /// for the name, the two are equal and only the address is shown.
        /// </summary>
        public string From =>
            !SenderName.Equals(SenderEmail) ? $"{SenderName} <{SenderEmail}>" : SenderEmail;

        // Safe single-line preview for List body preview column
        public string TrimmedBody => Body.Replace("\r\n", "").Replace("\n", "");

        // Full body for detail pane fallback when BodyHtml is empty
        public string DisplayBody =>
            string.IsNullOrEmpty(BodyHtml) ? (string.IsNullOrEmpty(Body) ? "" : Body) : BodyHtml;

        /// <summary>
        /// Both strings are formatted with the current culture, so month names and the AM/PM
        /// designator follow the user's locale.
        /// </summary>
        public string Date => DateTime.ToString("d MMM yyyy");
        public string Time => DateTime.ToString("h:mm tt");

        /// <summary>
        /// Takes the upper-cased first character of each space-separated word and keeps at most
        /// two. "red fox den" gives "RFD", which is cut to "RF". Repeated spaces produce empty
        /// words, which are skipped. Null or empty input returns an empty string.
        /// </summary>
        public static string GetInitials(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return string.Empty;
            StringBuilder initials = new StringBuilder();
            var names = fullName.Split(' ');
            foreach (var name in names)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    initials.Append(char.ToUpperInvariant(name[0]));
                }
            }
            string result = initials.ToString();
            return result.Length > 2 ? result.Substring(0, 2) : result;
        }

        /// <summary>
        /// SenderName is the display name when From has one, otherwise the address, and empty when
        /// From is null. An empty subject becomes "(no subject)". IsRead is set to true whatever
        /// the source message says.
        /// </summary>
        public static MessageInfo FromMailMessage(MailMessage mailMessage, int entryId, EmailColorMapper colorMapper)
        {
            return new MessageInfo
            {
                SenderName = mailMessage.From?.DisplayName is null
                    ? mailMessage.From?.Address ?? "" : mailMessage.From?.DisplayName ?? "",
                SenderEmail = mailMessage.From != null ? mailMessage.From.Address : "",
                DisplayTo = string.Join(";", mailMessage.To.Select(a => a.Address)),
                Subject = string.IsNullOrEmpty(mailMessage.Subject) ? "(no subject)" : mailMessage.Subject,
                EntryId = entryId,
                Body = mailMessage.Body ?? "",
                BodyHtml = mailMessage.HtmlBody,
                DateTime = mailMessage.Date,
                RandomColor = colorMapper.GetColorForEmail(mailMessage.From != null ? mailMessage.From.Address : ""),
                HasAttachment = mailMessage.Attachments.Count > 0,
                IsRead = true
            };
        }
        /// <summary>
        /// Same mapping as the int overload, with EntryId fixed at 0 and MessageId left null.
        /// </summary>
        public static MessageInfo FromMailMessage(MailMessage mailMessage, EmailColorMapper colorMapper)
        {
            return new MessageInfo
            {
                SenderName = mailMessage.From?.DisplayName is null
                    ? mailMessage.From?.Address ?? "" : mailMessage.From?.DisplayName ?? "",
                SenderEmail = mailMessage.From != null ? mailMessage.From.Address : "",
                DisplayTo = string.Join(";", mailMessage.To.Select(a => a.Address)),
                Subject = string.IsNullOrEmpty(mailMessage.Subject) ? "(no subject)" : mailMessage.Subject,
                EntryId = 0,
                Body = mailMessage.Body ?? "",
                BodyHtml = mailMessage.HtmlBody,
                DateTime = mailMessage.Date,
                RandomColor = colorMapper.GetColorForEmail(mailMessage.From != null ? mailMessage.From.Address : ""),
                HasAttachment = mailMessage.Attachments.Count > 0,
                IsRead = true
            };
        }

        /// <summary>
        /// The string id goes to MessageId rather than EntryId, which stays 0.
        /// </summary>
        public static MessageInfo FromMailMessage(MailMessage mailMessage, string entryId, EmailColorMapper colorMapper)
        {
            return new MessageInfo
            {
                SenderName = mailMessage.From?.DisplayName is null
                    ? mailMessage.From?.Address ?? "" : mailMessage.From?.DisplayName ?? "",
                SenderEmail = mailMessage.From != null ? mailMessage.From.Address : "",
                DisplayTo = string.Join(";", mailMessage.To.Select(a => a.Address)),
                Subject = string.IsNullOrEmpty(mailMessage.Subject) ? "(no subject)" : mailMessage.Subject,
                EntryId = 0,
                MessageId = entryId,
                Body = mailMessage.Body ?? "",
                BodyHtml = mailMessage.HtmlBody,
                DateTime = mailMessage.Date,
                RandomColor = colorMapper.GetColorForEmail(mailMessage.From != null ? mailMessage.From.Address : ""),
                HasAttachment = mailMessage.Attachments.Count > 0,
                IsRead = true
            };
        }
    }
}
