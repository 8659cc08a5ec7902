/*
 * Holds the display fields of one attachment, copied from an Aspose MapiAttachment by
 * FromMapiAttachment.
 */
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace LanvaTor.Models
{
    public class AttachmentInfo
    {
        public required string DisplayName { get; set; }
        public required string FileName { get; set; }
        public required string ItemId { get; set; }
        public required string Extension { get; set; }

        /// <summary>
        /// Both DisplayName and FileName take the attachment's FileName, so they start out equal.
        /// ItemId and Extension pass through unchanged.
        /// </summary>
        public static AttachmentInfo FromMapiAttachment(MapiAttachment mapiAttachment)
        {
            return new AttachmentInfo
            {
                DisplayName = mapiAttachment.FileName,
                FileName = mapiAttachment.FileName,
                ItemId = mapiAttachment.ItemId,
                Extension = mapiAttachment.Extension
            };
        }
    }
}
