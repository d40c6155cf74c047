/*
 * Result types of the operations of IEmailService. Each result derives from EmailOutputBase, and
 * EmailOutput<T> adds the payload in Result, which the example reads only after checking
 * IsSuccess. Messages come back as EmailMessageOutput, a page of them as EmailMessagePage, and
 * addresses as name and address pairs. Folders nest through ChildFolders.
 */
using System.Collections.Generic;

namespace ALVOVIA.EmailCore.Domain
{
    /// <summary>
    /// IsSuccess is true only when the operation finished; otherwise ErrorMsg holds the error.
    /// </summary>
    public class EmailOutputBase
    {
        public bool IsSuccess { get; set; }
        public string ErrorMsg { get; set; }
    }

    public class EmailOutput<T> : EmailOutputBase
    {
        public T Result { get; set; }
    }

    public class EmailContactInfo
    {
        public string DisplayName { get; set; }
        public string EmailID { get; set; }
    }

    public class EmailAddressInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class EmailMessagePage
    {
        public bool MorePages { get; set; }
        public List<EmailMessageOutput> Messages { get; set; }
    }

    public class EmailMessageOutput
    {
        public string Id { get; set; }
        public List<string> Categories { get; set; }
        /// <summary>
        /// The three timestamps are kept as strings, not parsed; the example prints
        /// ReceivedDateTime as it comes.
        /// </summary>
        public string CreatedDateTime { get; set; }
        public string ReceivedDateTime { get; set; }
        public string SentDateTime { get; set; }
        public bool HasAttachments { get; set; }
        public string Subject { get; set; }
        public bool IsRead { get; set; }
        public bool IsDraft { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public EmailAddressInfo Sender { get; set; }
        public EmailAddressInfo From { get; set; }
        public List<EmailAddressInfo> ToRecipients { get; set; }
        public List<EmailAddressInfo> CcRecipients { get; set; }
        public List<EmailAddressInfo> BccRecipients { get; set; }
        public List<EmailAddressInfo> ReplyTo { get; set; }
        public string BodyPreview { get; set; }
        public byte[] ConversationIndex { get; set; }
        public string ConversationId { get; set; }
        /// <summary>
        /// Nullable, so an unset importance differs from Low (0); the numbers follow Graph's
        /// through Importances.
        /// </summary>
        public Importances? Importance { get; set; }
        public List<EmailAttachmentOutput> Attachments { get; set; }
        public string ExtendedProperty { get; set; }
    }

    public class EmailAttachmentOutput
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ContentType { get; set; }
        public byte[] ContentBytes { get; set; }
        public string ContentId { get; set; }
        public bool IsInline { get; set; }
        public int Size { get; set; }
    }

    public class EmailFolder
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public int TotalItemCount { get; set; }
        public int UnreadItemCount { get; set; }
        /// <summary>
        /// Folders nest through this list, which is null unless it is filled.
        /// </summary>
        public List<EmailFolder> ChildFolders { get; set; }
    }

    public class EmailCategory
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Null differs from EmailCategoryColor.None, which is -1.
        /// </summary>
        public EmailCategoryColor? Color { get; set; }
    }
}
