/*
 * Request types that callers fill in for the operations of IEmailService. Most derive from
 * EmailBaseInput, whose EmailID names the mailbox to work on. EmailMessageBase stands alone and
 * picks its sender through FromEmailID or FromType. Message searches nest: EmailMessagesInput
 * holds an EmailQueryBulider with one builder per field. Text fields pair a match type with a
 * value, and dates form a From/To range. EmailDisplayProperties picks which message fields come
 * back.
 */
using System;
using System.Collections.Generic;

namespace ALVOVIA.EmailCore.Domain
{
    /// <summary>
    /// Names the mailbox, by address or user id, that an operation works on.
    /// </summary>
    public class EmailBaseInput
    {
        public string EmailID { get; set; }
    }

    /// <summary>
    /// Adds nothing to EmailBaseInput; GetContacts takes it so that contact lookups keep an input
    /// type of their own.
    /// </summary>
    public class EmailContactInput : EmailBaseInput
    {
    }

    public class SubsriptionInput : EmailBaseInput
    {
        public string NotificationUrl { get; set; }
        public int ExpiryInMinutes { get; set; }
        public string UniqueID { get; set; }
        public string MailFolderId { get; set; }
        /// <summary>
        /// Defaults to Created, the first member of SubscriptionTypes, when not set.
        /// </summary>
        public SubscriptionTypes SubscriptionType { get; set; }
    }

    public class EmailMessageInput : EmailBaseInput
    {
        public string Id { get; set; }
    }

    public class EmailAttachmentInput : EmailBaseInput
    {
        public string MessageId { get; set; }
        public string Id { get; set; }
    }

    public class EmailFolderInput : EmailBaseInput
    {
        public string DisplayName { get; set; }
        public bool IsHidden { get; set; }
        public string ParentFolderID { get; set; }
    }

    public class DeleteEmailFolderInput : EmailBaseInput
    {
        public string FolderID { get; set; }
    }

    public class UpdateEmailFolderInput : EmailBaseInput
    {
        public string FolderID { get; set; }
        public string DisplayName { get; set; }
    }

    public class EmailCategoryInput : EmailBaseInput
    {
        public string DisplayName { get; set; }
        /// <summary>
        /// Null leaves the colour out, which is not the same as EmailCategoryColor.None (-1). A set
        /// value is cast by number, so Preset3 becomes Graph's colour 3.
        /// </summary>
        public EmailCategoryColor? Color { get; set; }
    }

    /// <summary>
    /// A new mail, a draft (Id set to update it) or, with RelativeId, a reply, reply-all or
    /// forward of the message RelativeId.
    /// </summary>
    public class EmailMessageBase
    {
        public string Id { get; set; }
        public string RelativeId { get; set; }
        /// <summary>
        /// Defaults to New, member 0 of MessageTypes, when not set.
        /// </summary>
        public MessageTypes MessageType { get; set; }
        public string FromEmailID { get; set; }
        public string FromType { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public List<string> ToEmailIDs { get; set; }
        public List<string> CcEmailIDs { get; set; }
        public List<string> BccEmailIDs { get; set; }
        public List<string> ReplyTo { get; set; }
        /// <summary>
        /// Nullable, so leaving it unset differs from Low, whose number is 0.
        /// </summary>
        public Importances? Importance { get; set; }
        public string ExtendedProperty { get; set; }
        public List<EmailAttachmentItem> Attachments { get; set; }
    }

    public class EmailAttachmentItem
    {
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public byte[] Data { get; set; }
    }

    public class EmailMessagesInput : EmailBaseInput
    {
        public string FolderId { get; set; }
        public int PageSize { get; set; }
        public int SkipCount { get; set; }
        public EmailQueryBulider Search { get; set; }
        public EmailDisplayProperties DisplayProperties { get; set; }
    }

    /// <summary>
    /// Each true property adds the Graph message field of the same name to $select, and
    /// ExtendedProperties expands the library's extended property.
    /// </summary>
    public class EmailDisplayProperties
    {
        public bool Id { get; set; }
        public bool Categories { get; set; }
        public bool CreatedDateTime { get; set; }
        public bool ReceivedDateTime { get; set; }
        public bool SentDateTime { get; set; }
        public bool HasAttachments { get; set; }
        public bool Subject { get; set; }
        public bool IsRead { get; set; }
        public bool IsDraft { get; set; }
        public bool Body { get; set; }
        public bool Sender { get; set; }
        public bool From { get; set; }
        public bool ToRecipients { get; set; }
        public bool CcRecipients { get; set; }
        public bool BccRecipients { get; set; }
        public bool ReplyTo { get; set; }
        public bool BodyPreview { get; set; }
        public bool ConversationIndex { get; set; }
        public bool ConversationId { get; set; }
        public bool Importance { get; set; }
        public bool ExtendedProperties { get; set; }
    }

    /// <summary>
    /// The search fields of GetMessages; the ones that carry a value are joined with and.
    /// </summary>
    public class EmailQueryBulider
    {
        public EmailExtendedQueryBulider ExtendedProperty { get; set; }
        public EmailTextQueryBulider Body { get; set; }
        public EmailBoolQueryBulider IsRead { get; set; }
        public EmailBoolQueryBulider HasAttachments { get; set; }
        public EmailTextQueryBulider DisplayName { get; set; }
        public EmailTextQueryBulider From { get; set; }
        public EmailTextQueryBulider To { get; set; }
        public EmailTextQueryBulider Subject { get; set; }
        public EmailDateRangeQueryBulider ReceivedDateTime { get; set; }
        public EmailDateRangeQueryBulider SentDate { get; set; }
    }

    public class EmailTextQueryBulider
    {
        /// <summary>
        /// Type defaults to Equal when not set, as in the extended and date builders, whose first
        /// members are also Equal.
        /// </summary>
        public EmailTextQueryTypes Type { get; set; }
        public string SearchValue { get; set; }
    }

    public class EmailExtendedQueryBulider
    {
        /// <summary>
        /// EmailExtendedQueryTypes has no EndsWith, so the extended property can only be matched by
        /// Equal, NotEqual, StartsWith or Contains.
        /// </summary>
        public EmailExtendedQueryTypes Type { get; set; }
        public string SearchValue { get; set; }
    }

    public class EmailBoolQueryBulider
    {
        /// <summary>
        /// Not nullable, so an unset value is false.
        /// </summary>
        public bool SearchValue { get; set; }
    }

    public class EmailDateRangeQueryBulider
    {
        /// <summary>
        /// Each end carries its own comparison type and date, so From can use GreaterThanOrEqualTo
        /// while To uses LessThan.
        /// </summary>
        public EmailDateQueryBulider From { get; set; }
        public EmailDateQueryBulider To { get; set; }
    }

    public class EmailDateQueryBulider
    {
        public EmailDateQueryTypes Type { get; set; }
        public DateTime Date { get; set; }
        public bool IncludeTime { get; set; }
    }
}
