/*
 * Declares the mailbox operations in pairs: a blocking form and an Async form that take the same
 * input type and give the same result type inside a Task. The operations cover subscriptions,
 * contacts and users, mail (sending, drafts, reading messages and attachments), folders and
 * categories. Operations that return data use EmailOutput<T>, and the rest return EmailOutputBase.
 */
using ALVOVIA.EmailCore.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALVOVIA.EmailCore.Interfaces
{
    /// <summary>
    /// Mailbox operations. Each reports failure through IsSuccess and ErrorMsg instead of throwing.
    /// </summary>
    public interface IEmailService
    {
        EmailOutputBase MessageSubsription(SubsriptionInput input);
        Task<EmailOutputBase> MessageSubsriptionAsync(SubsriptionInput input);

        EmailOutput<List<EmailContactInfo>> GetContacts(EmailContactInput input);
        Task<EmailOutput<List<EmailContactInfo>>> GetContactsAsync(EmailContactInput input);
        EmailOutput<List<EmailContactInfo>> GetUsers();
        Task<EmailOutput<List<EmailContactInfo>>> GetUsersAsync();

        EmailOutput<string> SendMail(EmailMessageBase emailMessage);
        Task<EmailOutput<string>> SendMailAsync(EmailMessageBase emailMessage);
        EmailOutput<string> CreateDraft(EmailMessageBase emailMessage);
        Task<EmailOutput<string>> CreateDraftAsync(EmailMessageBase emailMessage);
        EmailOutput<EmailMessageOutput> GetMessage(EmailMessageInput emailMessage);
        Task<EmailOutput<EmailMessageOutput>> GetMessageAsync(EmailMessageInput input);
        EmailOutput<EmailMessagePage> GetMessages(EmailMessagesInput emailMessage);
        Task<EmailOutput<EmailMessagePage>> GetMessagesAsync(EmailMessagesInput input);
        EmailOutput<EmailAttachmentOutput> GetAttachment(EmailAttachmentInput input);
        Task<EmailOutput<EmailAttachmentOutput>> GetAttachmentAsync(EmailAttachmentInput input);

        EmailOutputBase CreateFolder(EmailFolderInput folder);
        Task<EmailOutputBase> CreateFolderAsync(EmailFolderInput folder);
        EmailOutput<List<EmailFolder>> GetFolders(EmailBaseInput folder);
        Task<EmailOutput<List<EmailFolder>>> GetFoldersAsync(EmailBaseInput folder);
        EmailOutputBase DeleteFolder(DeleteEmailFolderInput input);
        Task<EmailOutputBase> DeleteFolderAsync(DeleteEmailFolderInput input);
        EmailOutputBase EditFolderName(UpdateEmailFolderInput input);
        Task<EmailOutputBase> EditFolderNameAsync(UpdateEmailFolderInput input);

        EmailOutputBase CreateCategory(EmailCategoryInput input);
        Task<EmailOutputBase> CreateCategoryAsync(EmailCategoryInput input);
        EmailOutput<List<EmailCategory>> GetCategories(EmailBaseInput input);
        Task<EmailOutput<List<EmailCategory>>> GetCategoriesAsync(EmailBaseInput input);
    }
}
