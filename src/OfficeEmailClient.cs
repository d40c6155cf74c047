/*
 * Wraps mailbox operations on Microsoft Graph behind IEmailService. Each public operation has an
 * async method that builds a Graph request through GetClient(), plus a synchronous twin that
 * blocks on its Task. Every async method catches all exceptions, stores ex.ToString() in ErrorMsg,
 * logs the exception and never sets IsSuccess to true, so callers check the output object rather
 * than catching. Outgoing mail goes through BuildMessage and GetFromUserID, and files over 3 MB
 * are uploaded in chunks once the draft exists. Incoming data is mapped back through GetMessage,
 * GetAttachmentInfo and the address helpers, while searches become an OData $filter string in
 * GetFilterString.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using ALVOVIA.EmailCore.Interfaces;
using ALVOVIA.EmailCore.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using ALVOVIA.MicrosoftGraph.Email.Library;
using System.Linq.Expressions;

namespace ALVOVIA.MicrosoftGraph.Email
{
    /// <summary>
    /// Implements IEmailService on top of OfficeEmailClientBase, which receives the app credentials
    /// and supplies the Graph client returned by GetClient() in every method here.
    /// </summary>
    public class OfficeEmailClient : OfficeEmailClientBase, IEmailService
    {
        /// <summary>
        /// 1048576 bytes is 1024 * 1024, one mebibyte.
        /// </summary>
        private const int MB_Size = 1048576;
        /// <summary>
        /// 3 * 1048576 = 3145728 bytes. BuildMessage embeds attachments below this size directly in
        /// the message, and SendMailAsync sends the others, from this size up, through an upload
        /// session.
        /// </summary>
        private const int CUTOFF_FILE_SIZE = (3 * MB_Size);
        private readonly ILogger _logger;
        /// <summary>
        /// Holds the configured mailbox list and the default sender that GetFromUserID reads.
        /// </summary>
        private EmailSetting _settings = null;

        private readonly string[] scopes = new[] { "https://graph.microsoft.com/.default" };

        /// <summary>
        /// Passes the app ID, secret and tenant ID to the base so GetClient() can authenticate as
        /// the application. settings must be non-null, or reading settings.AppID throws before the
        /// body runs.
        /// </summary>
        public OfficeEmailClient(ILogger<OfficeEmailClient> logger, EmailSetting settings) : base(settings.AppID, settings.AppSecret, settings.TenantID)
        {
            _settings = settings;
            _logger = logger;
        }

        public EmailOutputBase MessageSubsription(SubsriptionInput input)
        {
            // Blocks the calling thread on the async version; because the async method catches its
            // own exceptions, failures arrive in the returned output rather than as an exception
            // here.
            return MessageSubsriptionAsync(input).Result;
        }

        public async Task<EmailOutputBase> MessageSubsriptionAsync(SubsriptionInput input)
        {
            EmailOutputBase output = new EmailOutputBase();

            try
            {
                // The expiry is the current UTC time plus ExpiryInMinutes, so a value of 60 makes
                // the subscription lapse one hour after it is created.
                var subscription = new Subscription()
                {
                    NotificationUrl = input.NotificationUrl,
                    Resource = "me/mailFolders('Inbox')/messages",
                    ExpirationDateTime = DateTimeOffset.UtcNow + new TimeSpan(0, 0, input.ExpiryInMinutes, 0),
                    LatestSupportedTlsVersion = "v1_2"
                };

                // Graph echoes ClientState back in each notification so the receiver can match it
                // to this subscription. A blank UniqueID is replaced by a fresh GUID string.
                if (string.IsNullOrWhiteSpace(input.UniqueID)) subscription.ClientState = Guid.NewGuid().ToString();
                else subscription.ClientState = input.UniqueID;

                // The client signs in as the application, for which Graph refuses 'me' paths, so
                // the path names the user given by EmailID: with no MailFolderId that user's Inbox
                // is watched, otherwise the folder MailFolderId.
                if (string.IsNullOrWhiteSpace(input.MailFolderId))
                {
                    subscription.Resource = $"users/{input.EmailID}/mailFolders('Inbox')/messages";
                }
                else
                {
                    subscription.Resource = $"users/{input.EmailID}/mailFolders('{input.MailFolderId}')/messages";
                }

                // Exactly one change type is set; a SubscriptionType outside these three leaves
                // ChangeType null.
                switch (input.SubscriptionType)
                {
                    case SubscriptionTypes.Created:
                        subscription.ChangeType = "created";
                        break;
                    case SubscriptionTypes.Updated:
                        subscription.ChangeType = "updated";
                        break;
                    case SubscriptionTypes.Deleted:
                        subscription.ChangeType = "deleted";
                        break;
                }


                // Graph checks NotificationUrl during this call, so the endpoint must already
                // answer the validation request for the add to succeed.
                await GetClient().Subscriptions
                .Request()
                .AddAsync(subscription);

                // Reached only when the add call returns without throwing.
                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"MessageSubsriptionAsync");
            }

            return output;
        }

        #region User
        public EmailOutput<List<EmailContactInfo>> GetContacts(EmailContactInput input)
        {
            return GetContactsAsync(input).Result;
        }

        public async Task<EmailOutput<List<EmailContactInfo>>> GetContactsAsync(EmailContactInput input)
        {

            EmailOutput<List<EmailContactInfo>> output = new EmailOutput<List<EmailContactInfo>>()
            {
                Result = new List<EmailContactInfo>(),
            };

            try
            {
                // Select limits each contact to its address list and display name. Only the single
                // page that GetAsync returns is read.
                var contacts = await GetClient().Users[input.EmailID].Contacts
                    .Request().Select(x => new { x.EmailAddresses, x.DisplayName })
                    .GetAsync();
                if (contacts != null)
                {
                    // Flattens contacts into one EmailContactInfo per address, named from the
                    // address entry rather than the contact's DisplayName. A contact with two
                    // addresses yields two entries, and one with none yields nothing.
                    foreach (var contact in contacts)
                    {
                        if (contact.EmailAddresses.Count() > 0)
                        {
                            foreach (var em in contact.EmailAddresses)
                            {
                                output.Result.Add(new EmailContactInfo { DisplayName = em.Name, EmailID = em.Address });
                            }
                        }
                    }
                }
                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"GetContactsAsync");
            }


            return output;
        }

        public EmailOutput<List<EmailContactInfo>> GetUsers()
        {
            return GetUsersAsync().Result;
        }

        public async Task<EmailOutput<List<EmailContactInfo>>> GetUsersAsync()
        {

            EmailOutput<List<EmailContactInfo>> output = new EmailOutput<List<EmailContactInfo>>()
            {
                Result = new List<EmailContactInfo>(),
            };

            try
            {
                // Reads the tenant's directory users rather than one mailbox's contacts, using
                // only the page that GetAsync returns.
                var users = await GetClient().Users
                .Request()
                .GetAsync();

                if (users != null)
                {
                    foreach (var user in users)
                    {
                        // Some user have empty mail id.
                        // While sending email empty email id causing the problem.
                        // So it needs to be excluded.
                        if (!string.IsNullOrWhiteSpace(user.Mail))
                        {
                            output.Result.Add(new EmailContactInfo
                            {
                                DisplayName = user.DisplayName,
                                EmailID = user.Mail,
                            });
                        }
                    }
                }
                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"GetUsersAsync");
            }


            return output;
        }
        #endregion

        #region Email
        public EmailOutput<string> SendMail(EmailMessageBase emailMessage)
        {
            return SendMailAsync(emailMessage).Result;
        }

        public async Task<EmailOutput<string>> SendMailAsync(EmailMessageBase emailMessage)
        {
            var output = new EmailOutput<string>();

            try
            {
                // Replies, reply-alls and forwards go to SendReplyAsync only when RelativeId is
                // non-blank. Any other type, or a blank RelativeId, is saved as a new or updated
                // draft below and then sent.
                if (!string.IsNullOrWhiteSpace(emailMessage.RelativeId) &&
                    (emailMessage.MessageType == MessageTypes.Reply ||
                    emailMessage.MessageType == MessageTypes.ReplyAll ||
                    emailMessage.MessageType == MessageTypes.Forward))
                {
                    output = await SendReplyAsync(emailMessage);
                }
                else
                {

                    // 12 * 320 * 1024 = 3932160 bytes per upload slice: the upload task takes only
                    // multiples of 320 KiB, and this is the largest one under 4 MiB.
                    var maxChunkSize = 12 * 320 * 1024; // 3.75 MB
                    var containsLargeFile = (emailMessage.Attachments?.Count > 0) && emailMessage.Attachments.Any(f => f.Data?.Length > CUTOFF_FILE_SIZE);

                    var graphClient = GetClient();
                    var saveToSentItem = false;

                    // BuildMessage has already embedded every attachment under CUTOFF_FILE_SIZE.
                    // Larger ones are skipped there and uploaded after the draft exists.
                    var message = BuildMessage(emailMessage);

                    var msgID = emailMessage.Id;
                    var fromEmailID = "";

                    // Without an Id, the message is created as a draft in the sender mailbox that
                    // GetFromUserID resolves, and the new id drives the upload and send steps.
                    // With an Id, the existing draft is updated under FromEmailID, which must then
                    // be set because GetFromUserID is not consulted.
                    if (string.IsNullOrWhiteSpace(emailMessage.Id))
                    {
                        fromEmailID = GetFromUserID(emailMessage, out saveToSentItem);
                        var msg = await graphClient.Users[fromEmailID].Messages
                         .Request()
                         .AddAsync(message);
                        msgID = msg.Id;
                    }
                    else
                    {
                        fromEmailID = emailMessage.FromEmailID;
                        await GetClient().Users[emailMessage.FromEmailID].Messages[msgID]
                            .Request()
                            .UpdateAsync(message);
                    }

                    if (emailMessage.Attachments?.Count > 0)
                    {
                        foreach (var file in emailMessage.Attachments)
                        {
                            // Picks the files of 3145728 bytes or more, which BuildMessage left out.
                            // For example, a 5242880-byte file takes this path, while a
                            // 1048576-byte file was already embedded by BuildMessage.
                            if (file.Data != null && file.Data.Length > 0 && file.Data.Length >= CUTOFF_FILE_SIZE)
                            {
                                var attachmentItem = new AttachmentItem
                                {
                                    AttachmentType = AttachmentType.File,
                                    Name = file.FileName,
                                    Size = file.Data.Length
                                };

                                // Opens one upload session per large file on the draft. The draft
                                // must already exist, which is why creating or updating it comes
                                // before this loop.
                                var uploadSession = await graphClient.Users[fromEmailID].Messages[msgID].Attachments
                                                        .CreateUploadSession(attachmentItem)
                                                        .Request(null).PostAsync();


                                using (var stream = new MemoryStream(file.Data))
                                {

                                    // Keeps the upload starting at the first byte of the buffer.
                                    stream.Position = 0;

                                    // The task splits the stream into 3932160-byte slices, so a
                                    // 5242880-byte file goes up as one full slice followed by a
                                    // 1310720-byte slice.
                                    var largeFileUploadTask = new LargeFileUploadTask<FileAttachment>(uploadSession, stream, maxChunkSize);

                                    // No progress callback is passed, and each slice is tried up
                                    // to 3 times. The whole upload is awaited before the next file
                                    // or the send starts.
                                    await largeFileUploadTask.UploadAsync(null, 3);
                                }

                            }
                        }
                    }

                    // Sending is the last step so that every uploaded attachment is already on the
                    // draft when it goes out.
                    await graphClient.Users[fromEmailID].Messages[msgID].Send()
                        .Request(null).PostAsync();
                    output.IsSuccess = true;
                }

            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"SendMailAsync");
            }

            return output;
        }

        public EmailOutput<string> CreateDraft(EmailMessageBase emailMessage)
        {
            return CreateDraftAsync(emailMessage).Result;
        }

        public async Task<EmailOutput<string>> CreateDraftAsync(EmailMessageBase emailMessage)
        {
            var output = new EmailOutput<string>();

            try
            {
                // BuildMessage creates a fresh Message here. This method has no upload step, so
                // attachments of 3145728 bytes or more are not added to the draft.
                var message = BuildMessage(emailMessage);

                // Creates the draft under the resolved sender when Id is blank; otherwise updates
                // the existing draft under FromEmailID.
                if (string.IsNullOrWhiteSpace(emailMessage.Id))
                {
                    bool saveToSentItem = false;
                    var fromEmailID = GetFromUserID(emailMessage, out saveToSentItem);

                    var rspns = await GetClient().Users[fromEmailID].Messages
                       .Request()
                       .AddAsync(message);
                    // Result carries the new draft id only when a draft is created; after an
                    // update it stays unset.
                    if (rspns != null && !string.IsNullOrWhiteSpace(rspns.Id))
                        output.Result = rspns.Id;

                }
                else
                {
                    await GetClient().Users[emailMessage.FromEmailID].Messages[emailMessage.Id]
                        .Request()
                        .UpdateAsync(message);
                }

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"CreateDraftAsync");
            }

            return output;
        }




        public EmailOutput<EmailMessageOutput> GetMessage(EmailMessageInput emailMessage)
        {
            return GetMessageAsync(emailMessage).Result;
        }

        public async Task<EmailOutput<EmailMessageOutput>> GetMessageAsync(EmailMessageInput input)
        {

            var output = new EmailOutput<EmailMessageOutput>();

            try
            {
                // Fetches one full message by mailbox and message id; GetMessage then maps it to
                // EmailMessageOutput.
                var rspns = await GetClient().Users[input.EmailID].Messages[input.Id]
                .Request()
                .GetAsync();

                output.Result = GetMessage(rspns);

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"GetMessageAsync");
            }

            return output;
        }
        #endregion

        #region Message Queries
        public EmailOutput<EmailMessagePage> GetMessages(EmailMessagesInput emailMessage)
        {
            return GetMessagesAsync(emailMessage).Result;
        }

        public async Task<EmailOutput<EmailMessagePage>> GetMessagesAsync(EmailMessagesInput input)
        {

            var output = new EmailOutput<EmailMessagePage>()
            {
                Result = new EmailMessagePage()
            };

            try
            {
                // An empty string means no $filter is added to the request.
                var filter = GetFilterString(input.Search);

               

                var showExtendedProperties = false;

                List<string> selectItems = new List<string>();

                // Every public property of DisplayProperties is read as a bool, so each one must
                // be a bool or the cast throws and the method returns the error. A true property
                // adds its own name to $select, so Subject and IsRead give $select=Subject,IsRead.
                // ExtendedProperties is handled separately because it is not a message field.
                if (input.DisplayProperties != null)
                {
                    var propertyList = input.DisplayProperties.GetType().GetProperties();

                    foreach (var property in propertyList)
                    {
                        if(string.Compare("ExtendedProperties", property.Name, ignoreCase: true) == 0)
                        {
                            if ((bool)property.GetValue(input.DisplayProperties))
                                showExtendedProperties = true;
                            continue;
                        }
                        
                        if ((bool)property.GetValue(input.DisplayProperties))
                        {
                            selectItems.Add(property.Name);
                        }

                    }
                }


                // $top sets the page size, and Skip below sets the offset. With PageSize 25 and
                // SkipCount 50 the request returns messages 51 to 75.
                var queryOptions = new List<QueryOption>
            {
                new QueryOption("$top", input.PageSize.ToString())
            };

                IList<Message> messages;
                IList<QueryOption> queryOptionList;
                // With a FolderId only that folder's messages are paged; otherwise the messages of
                // the whole mailbox are.
                if (!string.IsNullOrWhiteSpace(input.FolderId))
                {
                    var rspns = GetClient().Users[input.EmailID].MailFolders[input.FolderId].Messages
                    .Request(queryOptions)
                    .Skip(input.SkipCount);

                    // The builder's Filter, Select and Expand calls change the same request
                    // object, so their return values need not be reassigned.
                    if (!string.IsNullOrWhiteSpace(filter))
                        rspns.Filter(filter);

                    if (selectItems.Count > 0)
                        rspns.Select(string.Join(",", selectItems));

                    // Expands only the one extended property whose id equals
                    // ExtendedProperty.Property, so GetMessage can copy its value.
                    if (showExtendedProperties)
                        rspns.Expand($"singleValueExtendedProperties($filter=id eq '{ExtendedProperty.Property}')");
                    

                    var msgDetail = await rspns.GetAsync();
                    queryOptionList = msgDetail.NextPageRequest?.QueryOptions;
                    messages = msgDetail.CurrentPage;
                }
                else
                {
                    var rspns = GetClient().Users[input.EmailID].Messages
                    .Request(queryOptions)
                    .Skip(input.SkipCount);

                    if (!string.IsNullOrWhiteSpace(filter))
                        rspns.Filter(filter);

                    if (selectItems.Count > 0)
                        rspns.Select(string.Join(",", selectItems));

                    if (showExtendedProperties)
                        rspns.Expand($"singleValueExtendedProperties($filter=id eq '{ExtendedProperty.Property}')");

                    var msgDetail = await rspns.GetAsync();
                    queryOptionList = msgDetail.NextPageRequest?.QueryOptions;
                    messages = msgDetail.CurrentPage;
                }

                // MorePages is true when the next-page request carries a non-blank skip option.
                // The name is compared in both its percent-encoded and plain spellings, so either
                // form counts.
                output.Result.MorePages = !string.IsNullOrWhiteSpace(queryOptionList?.FirstOrDefault(x => string.Equals("%24skip", x.Name, StringComparison.InvariantCultureIgnoreCase) || string.Equals("$skip", x.Name, StringComparison.InvariantCultureIgnoreCase))?.Value);
                // Maps each message through GetMessage. Fields that $select left out come back as
                // nulls or defaults.
                output.Result.Messages = GetMessages(messages);
                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"CreateDraftAsync");
            }

            return output;
        }
        #endregion
        #region Attachment
        public EmailOutput<EmailAttachmentOutput> GetAttachment(EmailAttachmentInput input)
        {
            return GetAttachmentAsync(input).Result;
        }

        public async Task<EmailOutput<EmailAttachmentOutput>> GetAttachmentAsync(EmailAttachmentInput input)
        {

            var output = new EmailOutput<EmailAttachmentOutput>();

            try
            {
                // Reads the metadata of one attachment by mailbox, message and attachment id.
                var rspns = await GetClient().Users[input.EmailID].Messages[input.MessageId]
                .Attachments[input.Id]
                .Request()
                .GetAsync();

                // GetAttachmentInfo copies the name, type, id, inline flag and size, and sets
                // ContentBytes to null.
                output.Result = GetAttachmentInfo(rspns);

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"CreateDraftAsync");
            }

            return output;
        }
        #endregion

        #region Folder
        public EmailOutputBase CreateFolder(EmailFolderInput folder)
        {
            return CreateFolderAsync(folder).Result;
        }

        public async Task<EmailOutputBase> CreateFolderAsync(EmailFolderInput folder)
        {
            EmailOutputBase output = new EmailOutputBase();

            try
            {
                var mailFolder = new MailFolder
                {
                    DisplayName = folder.DisplayName,
                    // Graph 3.7.0's MailFolder has no IsHidden, so the flag travels in
                    // AdditionalData under Graph's name and the request still carries it.
                    AdditionalData = new Dictionary<string, object> { { "isHidden", folder.IsHidden } },
                    ParentFolderId = folder.ParentFolderID
                };

               await GetClient().Users[folder.EmailID].MailFolders
                .Request()
                .AddAsync(mailFolder);

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"CreateFolderAsync");
            }

            return output;
        }
        public async Task<EmailOutput<List<EmailFolder>>> GetFoldersAsync(EmailBaseInput folder)
        {
            EmailOutput<List<EmailFolder>> output = new EmailOutput<List<EmailFolder>>()
            {
                Result = new List<EmailFolder>()
            };

            try
            {
                var queryOptions = new List<Microsoft.Graph.QueryOption>
                {
                    new Microsoft.Graph.QueryOption("includeHiddenFolders", "true")
                };

                // Reads the page of top-level folders that GetAsync returns. Each folder's
                // ChildFolders is used only when Graph included it in this response.
                var result = await GetClient().Users[folder.EmailID].MailFolders
                .Request(queryOptions)
                .GetAsync();


                if (result != null)
                {
                    EmailFolder emailFolder = null;

                    foreach (var fldr in result)
                    {
                        // Assigning inside Add keeps a reference to the folder just added, so its
                        // child list can be filled next.
                        output.Result.Add(emailFolder = new EmailFolder
                        {
                            ID = fldr.Id,
                            DisplayName = fldr.DisplayName,
                            ChildFolders = new List<EmailFolder>(),
                            TotalItemCount = fldr.TotalItemCount.GetValueOrDefault(),
                            UnreadItemCount = fldr.UnreadItemCount.GetValueOrDefault()
                        });
                        // AddFolders walks the child tree depth first and mirrors it into
                        // ChildFolders.
                        if (fldr.ChildFolders?.Count > 0)
                            AddFolders(emailFolder.ChildFolders, fldr.ChildFolders);
                    }
                }
                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex?.ToString();
                _logger.LogError(ex, $"GetFoldersAsync");
            }

            return output;
        }

        public EmailOutput<List<EmailFolder>> GetFolders(EmailBaseInput folder)
        {
            return GetFoldersAsync(folder).Result;
        }

        public async Task<EmailOutputBase> DeleteFolderAsync(DeleteEmailFolderInput input)
        {
            EmailOutputBase output = new EmailOutputBase();

            try
            {
                await GetClient().Users[input.EmailID].MailFolders[input.FolderID]
               .Request()
               .DeleteAsync();

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex.ToString();
                _logger.LogError(ex, $"DeleteFolderAsync");
            }

            return output;
        }

        public EmailOutputBase DeleteFolder(DeleteEmailFolderInput input)
        {
           return DeleteFolderAsync(input).Result;
        }

        public async Task<EmailOutputBase> EditFolderNameAsync(UpdateEmailFolderInput input)
        {
            EmailOutputBase output = new EmailOutputBase();

            try
            {
                // Only DisplayName is set on the patch object, so the update renames the folder
                // and sends no other property.
                var mailFolder = new MailFolder()
                {
                    DisplayName = input.DisplayName
                };

                

                await GetClient().Users[input.EmailID].MailFolders[input.FolderID]
               .Request()
               .UpdateAsync(mailFolder);

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex?.ToString();
                _logger.LogError(ex, $"DeleteFolderAsync");
            }

            return output;
        }

        public EmailOutputBase EditFolderName(UpdateEmailFolderInput input)
        {
            return EditFolderNameAsync(input).Result;
        }
        #endregion

        #region Category
        public async Task<EmailOutputBase> CreateCategoryAsync(EmailCategoryInput input)
        {
            var output = new EmailOutputBase();

            try
            {
                // The integer value of input.Color is reinterpreted as Graph's CategoryColor, so
                // both enums must share the same numbers. A null Color sends no color.
                CategoryColor? color = null;
                if (input.Color.HasValue)
                    color = (CategoryColor)input.Color.Value;

                // Adds the category to the mailbox's master category list, the list that Outlook
                // offers for tagging messages.
                await GetClient().Users[input.EmailID].Outlook.MasterCategories
                    .Request()
                    .AddAsync(new OutlookCategory
                    {
                        Color = color,
                        DisplayName = input.DisplayName
                    });

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex?.ToString();
                _logger.LogError(ex, $"CreateCategoryAsync");
            }
            return output;
        }

        public async Task<EmailOutput<List<EmailCategory>>> GetCategoriesAsync(EmailBaseInput input)
        {
            var output = new EmailOutput<List<EmailCategory>>()
            {
                Result = new List<EmailCategory>()
            };

            try
            {
                var rspns = await GetClient().Users[input.EmailID].Outlook.MasterCategories
                    .Request()
                    .GetAsync();

                if (rspns?.Count > 0)
                {
                    
                    // Maps Graph's CategoryColor back by numeric value, the reverse of the cast in
                    // CreateCategoryAsync. A category without a color keeps Color null.
                    EmailCategoryColor? color = null;
                    foreach (var category in rspns)
                    {
                        color = null;

                        if (category.Color.HasValue)
                            color = (EmailCategoryColor)category.Color.Value;

                        output.Result.Add(new EmailCategory
                        {
                            ID = category.Id,
                            DisplayName = category.DisplayName,
                            Color = color
                        });
                    }

                }

                output.IsSuccess = true;
            }
            catch (Exception ex)
            {
                output.ErrorMsg = ex?.ToString();
                _logger.LogError(ex, $"GetCategories");
            }
            return output;
        }

        public EmailOutput<List<EmailCategory>> GetCategories(EmailBaseInput input)
        {
            return GetCategoriesAsync(input).Result;
        }

        public EmailOutputBase CreateCategory(EmailCategoryInput input)
        {
            return CreateCategoryAsync(input).Result;
        }
        #endregion
        private struct ExtendedProperty
        {
            /// <summary>
            /// The fixed id of the single string extended property that BuildMessage writes,
            /// GetMessage reads, GetMessagesAsync expands and GetFilterString matches. All four
            /// must use the same id to see the same value.
            /// </summary>
            public const string Property = "String {f7ab4cec-6ab0-474b-8665-619d3f3dbb60} Name Data";
        }
        
        
        /// <summary>
        /// Builds one OData $filter from the search fields that carry a value and joins them with
        /// and, in a fixed order: extended property, body, isRead, hasAttachments, displayName,
        /// from, to, subject, receivedDateTime, sentDateTime. For IsRead false and Subject Contains
        /// report, the result is: isRead eq false and contains(subject, 'report'). A null input, or
        /// any exception, gives an empty string, and the query then runs without a filter.
        /// </summary>
        private string GetFilterString(EmailQueryBulider input)
        {
            string output = "";
            try
            {
                if (input != null)
                {

                    List<string> list = new List<string>();
                    // The extended-property test uses Any over singleValueExtendedProperties with
                    // the range variable ep, which is why FilterColumns.ExtendedPropertyValue is
                    // written as ep/value.
                    if (input.ExtendedProperty != null && !string.IsNullOrWhiteSpace(input.ExtendedProperty.SearchValue))
                        list.Add($"singleValueExtendedProperties/Any(ep: ep/id {Filters.Equal} '{ExtendedProperty.Property}' and {GetTextFilter(input.ExtendedProperty, FilterColumns.ExtendedPropertyValue)})");
                    if (input.Body != null && !string.IsNullOrWhiteSpace(input.Body.SearchValue)) list.Add(GetTextFilter(input.Body, FilterColumns.Body));
                    if (input.IsRead != null) list.Add(GetBoolFilter(input.IsRead, FilterColumns.IsRead));
                    if (input.HasAttachments != null) list.Add(GetBoolFilter(input.HasAttachments, FilterColumns.HasAttachments));
                    if (input.DisplayName != null && !string.IsNullOrWhiteSpace(input.DisplayName.SearchValue)) list.Add(GetTextFilter(input.DisplayName, FilterColumns.DisplayName));
                    if (input.From != null && !string.IsNullOrWhiteSpace(input.From.SearchValue)) list.Add(GetTextFilter(input.From, FilterColumns.From));
                    // Recipients are the collection toRecipients, so the address test is an Any
                    // over it with the range variable r, which FilterColumns.To starts with.
                    if (input.To != null && !string.IsNullOrWhiteSpace(input.To.SearchValue)) list.Add($"toRecipients/Any(r: {GetTextFilter(input.To, FilterColumns.To)})");
                    if (input.Subject != null && !string.IsNullOrWhiteSpace(input.Subject.SearchValue)) list.Add(GetTextFilter(input.Subject, FilterColumns.Subject));
                    // A date range is added when either bound is set. When both are set, the two
                    // comparisons are joined by and.
                    if (input.ReceivedDateTime != null && (input.ReceivedDateTime.From != null || input.ReceivedDateTime.To != null)) list.Add(GetDateRangeFilter(input.ReceivedDateTime, FilterColumns.ReceivedDateTime));
                    if (input.SentDate != null && (input.SentDate.From != null || input.SentDate.To != null)) list.Add(GetDateRangeFilter(input.SentDate, FilterColumns.SentDate));

                    output = string.Join($" {Filters.And} ", list);
                }
            }
            catch (Exception) { }
            return output;
        }
        /// <summary>
        /// Graph message field paths placed on the left of filter comparisons. The slashes reach
        /// nested values, such as the address inside from.
        /// </summary>
        private struct FilterColumns
        {
            public const string Subject = "subject";
            public const string DisplayName = "displayName";
            public const string Body = "body/content";
            public const string ExtendedPropertyValue = "ep/value";
            public const string HasAttachments = "hasAttachments";
            public const string From = "from/emailAddress/address";
            public const string To = "r/emailAddress/address";
            public const string ReceivedDateTime = "receivedDateTime";
            public const string SentDate = "sentDateTime";
            public const string IsRead = "isRead";
        }
        /// <summary>
        /// OData $filter operator and function keywords used to assemble the expressions.
        /// </summary>
        private struct Filters
        {
            public const string Equal = "eq";
            public const string NotEqual = "ne";
            public const string LessThan = "lt";
            public const string GreaterThan = "gt";
            public const string LessThanOrEqualTo = "le";
            public const string GreaterThanOrEqualTo = "ge";
            public const string And = "and";
            public const string Or = "or";
            public const string In = "in";
            public const string Negation = "not";
            public const string Any = "any";
            public const string StartsWith = "startsWith";
            public const string EndsWith = "endsWith";
            public const string Contains = "contains";
        }
        /// <summary>
        /// Doubles single quotes so a value stays inside its quoted OData literal, turning O'Brien
        /// into O''Brien. A null value stays null.
        /// </summary>
        private string EscapeFilterValue(string value)
        {
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// Turns one text search into an OData comparison or function call on the given field.
        /// Equal gives subject eq 'x', and StartsWith gives startsWith(subject, 'x'). A blank
        /// value, or a Type not listed, gives an empty string.
        /// </summary>
        private string GetTextFilter(EmailTextQueryBulider input, string name)
        {
            string output = "";
            if (!string.IsNullOrWhiteSpace(input.SearchValue))
            {
                var value = EscapeFilterValue(input.SearchValue);
                switch (input.Type)
                {
                    case EmailTextQueryTypes.Equal: output = $"{name} {Filters.Equal} '{value}'"; break;
                    case EmailTextQueryTypes.NotEqual: output = $"{name} {Filters.NotEqual} '{value}'"; break;
                    case EmailTextQueryTypes.StartsWith: output = $"{Filters.StartsWith}({name}, '{value}')"; break;
                    case EmailTextQueryTypes.EndsWith: output = $"{Filters.EndsWith}({name}, '{value}')"; break;
                    case EmailTextQueryTypes.Contains: output = $"{Filters.Contains}({name}, '{value}')"; break;
                }
            }
            return output;
        }
        /// <summary>
        /// Works like the text overload but for the extended property value, and it has no EndsWith
        /// case.
        /// </summary>
        private string GetTextFilter(EmailExtendedQueryBulider input, string name)
        {
            string output = "";
            if (!string.IsNullOrWhiteSpace(input.SearchValue))
            {
                var value = EscapeFilterValue(input.SearchValue);
                switch (input.Type)
                {
                    case EmailExtendedQueryTypes.Equal: output = $"{name} {Filters.Equal} '{value}'"; break;
                    case EmailExtendedQueryTypes.NotEqual: output = $"{name} {Filters.NotEqual} '{value}'"; break;
                    case EmailExtendedQueryTypes.StartsWith: output = $"{Filters.StartsWith}({name}, '{value}')"; break;
                    case EmailExtendedQueryTypes.Contains: output = $"{Filters.Contains}({name}, '{value}')"; break;
                }
            }
            return output;
        }
        /// <summary>
        /// Writes bool literals lowercase and unquoted, as OData expects, for example isRead eq
        /// true.
        /// </summary>
        private string GetBoolFilter(EmailBoolQueryBulider input, string name)
        {
            string output = "";
            output = $"{name} {Filters.Equal} {(input.SearchValue ? "true" : "false")}";
            return output;
        }
        /// <summary>
        /// Each bound carries its own comparison type, so From GreaterThanOrEqualTo and To LessThan
        /// together form a half-open range. With one bound set, only that bound's comparison is
        /// returned.
        /// </summary>
        private string GetDateRangeFilter(EmailDateRangeQueryBulider input, string name)
        {
            string output = "";
            if (input.From != null && input.To != null)
            {
                output = GetDateFilter(input.From, name) + $" {Filters.And} " + GetDateFilter(input.To, name);
            }
            else if (input.From != null)
            {
                output = GetDateFilter(input.From, name);
            }
            else
            {
                output = GetDateFilter(input.To, name);
            }
            return output;
        }
        /// <summary>
        /// Dates are written unquoted, as yyyy-MM-dd or, with IncludeTime, as yyyy-MM-ddTHH:mm with
        /// no seconds or offset. The Date value is formatted as stored, with no time-zone
        /// conversion.
        /// </summary>
        private string GetDateFilter(EmailDateQueryBulider input, string name)
        {
            string output = "";
            string date = "";

            if (input.IncludeTime)
                date = input.Date.ToString("yyyy-MM-ddTHH:mm");
            else
                date = input.Date.ToString("yyyy-MM-dd");

            switch (input.Type)
            {
                case EmailDateQueryTypes.Equal: output = $"{name} {Filters.Equal} {date}"; break;
                case EmailDateQueryTypes.NotEqual: output = $"{name} {Filters.NotEqual} {date}"; break;
                case EmailDateQueryTypes.LessThan: output = $"{name} {Filters.LessThan} {date}"; break;
                case EmailDateQueryTypes.GreaterThan: output = $"{name} {Filters.GreaterThan} {date}"; break;
                case EmailDateQueryTypes.LessThanOrEqualTo: output = $"{name} {Filters.LessThanOrEqualTo} {date}"; break;
                case EmailDateQueryTypes.GreaterThanOrEqualTo: output = $"{name} {Filters.GreaterThanOrEqualTo} {date}"; break;
            }
            return output;
        }

        /// <summary>
        /// Maps every message of one page in order; msgs must not be null.
        /// </summary>
        private List<EmailMessageOutput> GetMessages(IList<Message> msgs)
        {
            List<EmailMessageOutput> output = new List<EmailMessageOutput>();
            foreach (var msg in msgs)
            {
                output.Add(GetMessage(msg));
            }
            return output;
        }

        /// <summary>
        /// Copies a Graph Message into EmailMessageOutput. Dates use the s format
        /// (yyyy-MM-ddTHH:mm:ss), and nullable flags default to false. A missing sender or from
        /// becomes null, and missing recipient lists become empty lists.
        /// </summary>
        private EmailMessageOutput GetMessage(Message rspns)
        {
            EmailMessageOutput message = new EmailMessageOutput();

            message.Id = rspns.Id;
            message.Categories = rspns.Categories?.ToList();
            message.CreatedDateTime = rspns.CreatedDateTime?.ToString("s");
            message.ReceivedDateTime = rspns.ReceivedDateTime?.ToString("s");
            message.SentDateTime = rspns.SentDateTime?.ToString("s");
            message.HasAttachments = rspns.HasAttachments.GetValueOrDefault();
            message.Subject = rspns.Subject;
            message.IsRead = rspns.IsRead.GetValueOrDefault();
            message.IsDraft = rspns.IsDraft.GetValueOrDefault();
            message.Body = rspns.Body?.Content;
            // IsHtml is true only when a body is present and its content type is Html; a null Body
            // gives false.
            message.IsHtml = rspns.Body?.ContentType.GetValueOrDefault() == BodyType.Html;

            message.Sender = GetEmailAddress(rspns.Sender);
            message.From = GetEmailAddress(rspns.From);
            message.ToRecipients = GetEmailAddressList(rspns.ToRecipients);
            message.CcRecipients = GetEmailAddressList(rspns.CcRecipients);
            message.BccRecipients = GetEmailAddressList(rspns.BccRecipients);
            message.ReplyTo = GetEmailAddressList(rspns.ReplyTo);
            message.BodyPreview = rspns.BodyPreview;
            message.ConversationIndex = rspns.ConversationIndex;
            message.ConversationId = rspns.ConversationId;
            // Importance is cast by numeric value to Importances, so both enums must keep matching
            // numbers.
            if (rspns.Importance.HasValue) message.Importance = (Importances)rspns.Importance.Value;
            // Attachments are listed only when the response included them; otherwise the list is
            // empty.
            message.Attachments = GetAttachmentList(rspns.Attachments);

            if (rspns.SingleValueExtendedProperties != null)
            {
                foreach (var p in rspns.SingleValueExtendedProperties)
                {
                    if(p.Id == ExtendedProperty.Property)
                        message.ExtendedProperty = p.Value; break;
                }
            }
            return message;
        }

        /// <summary>
        /// A null collection gives an empty list rather than null.
        /// </summary>
        private List<EmailAttachmentOutput> GetAttachmentList(IMessageAttachmentsCollectionPage attachments)
        {
            List<EmailAttachmentOutput> attResults = new List<EmailAttachmentOutput>();
            if (attachments != null)
            {
                foreach (var att in attachments)
                {
                    attResults.Add(GetAttachmentInfo(att));
                }
            }
            return attResults;
        }

        /// <summary>
        /// Copies metadata only: ContentBytes and ContentId are set to null. IsInline and Size
        /// default to false and 0 when Graph omits them.
        /// </summary>
        private EmailAttachmentOutput GetAttachmentInfo(Attachment attachment)
        {

            EmailAttachmentOutput att = new EmailAttachmentOutput
            {
                Name = attachment.Name,
                ContentType = attachment.ContentType,
                ContentBytes = null,
                ContentId = null,
                Id = attachment.Id,
                IsInline = attachment.IsInline.GetValueOrDefault(false),
                Size = attachment.Size.GetValueOrDefault(),
            };
            return att;
        }

        /// <summary>
        /// A null recipient list gives an empty list. Each recipient present must have EmailAddress
        /// set.
        /// </summary>
        private List<EmailAddressInfo> GetEmailAddressList(IEnumerable<Recipient> recipients)
        {
            List<EmailAddressInfo> output = new List<EmailAddressInfo>();
            if (recipients != null)
            {
                foreach (var recipient in recipients)
                {
                    output.Add(new EmailAddressInfo
                    {
                        Name = recipient.EmailAddress.Name,
                        Address = recipient.EmailAddress.Address
                    });
                }
            }
            return output;
        }
        /// <summary>
        /// Returns null when there is no recipient or it has no address.
        /// </summary>
        private EmailAddressInfo GetEmailAddress(Recipient recipient)
        {
            if (recipient != null && recipient.EmailAddress != null)
            {
                return new EmailAddressInfo
                {
                    Name = recipient.EmailAddress.Name,
                    Address = recipient.EmailAddress.Address
                };
            }
            return null;
        }

        /// <summary>
        /// Creates a reply, reply-all or forward draft of message RelativeId through Graph's create
        /// actions, carrying the subject, body and recipients that BuildMessage put into message,
        /// and sends that draft. Result holds the new draft's id. IsSuccess becomes true only when
        /// Graph returns a draft with an id, so any other MessageType returns an unsuccessful output
        /// with no error text.
        /// </summary>
        private async Task<EmailOutput<string>> SendReplyAsync(EmailMessageBase emailMessage)
        {
            var result = new EmailOutput<string>();
            try
            {
                var message = BuildMessage(emailMessage);

                if (emailMessage.MessageType == MessageTypes.Reply)
                {
                    var rspns = await GetClient().Users[emailMessage.FromEmailID].Messages[emailMessage.RelativeId]
                        .CreateReply(message)
                        .Request()
                        .PostAsync();

                    if (rspns != null && !string.IsNullOrWhiteSpace(rspns.Id))
                    {
                        result.Result = rspns.Id;
                        await GetClient().Users[emailMessage.FromEmailID].Messages[rspns.Id].Send()
                            .Request(null).PostAsync();
                        result.IsSuccess = true;
                    }
                }
                else if (emailMessage.MessageType == MessageTypes.ReplyAll)
                {
                    var rspns = await GetClient().Users[emailMessage.FromEmailID].Messages[emailMessage.RelativeId]
                        .CreateReplyAll(message)
                        .Request()
                        .PostAsync();

                    if (rspns != null && !string.IsNullOrWhiteSpace(rspns.Id))
                    {
                        result.Result = rspns.Id;
                        await GetClient().Users[emailMessage.FromEmailID].Messages[rspns.Id].Send()
                            .Request(null).PostAsync();
                        result.IsSuccess = true;
                    }
                }
                else if (emailMessage.MessageType == MessageTypes.Forward)
                {
                    // Forward passes null for the separate recipient argument; the recipients are
                    // the ones BuildMessage placed on message.
                    var rspns = await GetClient().Users[emailMessage.FromEmailID].Messages[emailMessage.RelativeId]
                        .CreateForward(null, message)
                        .Request()
                        .PostAsync();

                    if (rspns != null && !string.IsNullOrWhiteSpace(rspns.Id))
                    {
                        result.Result = rspns.Id;
                        await GetClient().Users[emailMessage.FromEmailID].Messages[rspns.Id].Send()
                            .Request(null).PostAsync();
                        result.IsSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMsg = ex?.ToString();
                _logger.LogError(ex, $"SendReplyAsync");
            }

            return result;
        }

        /// <summary>
        /// Recursive step of GetFoldersAsync. Each child is added to emailFolders, and its own
        /// children go into its new ChildFolders list, so the recursion is as deep as the folder
        /// tree that was returned.
        /// </summary>
        private void AddFolders(List<EmailFolder> emailFolders, IMailFolderChildFoldersCollectionPage mailFolders)
        {
            EmailFolder emailFolder = null;

            foreach (var fldr in mailFolders)
            {

                emailFolders.Add(emailFolder = new EmailFolder
                {
                    ID = fldr.Id,
                    DisplayName = fldr.DisplayName,
                    ChildFolders = new List<EmailFolder>(),
                    TotalItemCount = fldr.TotalItemCount.GetValueOrDefault(),
                    UnreadItemCount = fldr.UnreadItemCount.GetValueOrDefault()
                });
                if (fldr.ChildFolders?.Count > 0)
                    AddFolders(emailFolder.ChildFolders, fldr.ChildFolders);
            }
        }

        /// <summary>
        /// Fills a Message from the caller's model; passing an existing Message overwrites its
        /// fields. Recipient lists are always set, as empty lists when the inputs are null.
        /// </summary>
        private Message BuildMessage(EmailMessageBase emailMessage, Message message = null)
        {
            if (message == null)
            {
                message = new Message();
            }
            message.Subject = emailMessage.Subject;
            message.Body = new ItemBody
            {
                ContentType = emailMessage.IsHtml ? BodyType.Html : BodyType.Text,
                Content = emailMessage.Body
            };

            message.ToRecipients = GetRecipients(emailMessage.ToEmailIDs);
            message.CcRecipients = GetRecipients(emailMessage.CcEmailIDs);
            message.BccRecipients = GetRecipients(emailMessage.BccEmailIDs);
            message.ReplyTo = GetRecipients(emailMessage.ReplyTo);

            // Importance is mapped case by case, so a value outside High, Low and Normal leaves it
            // unset.
            if (emailMessage.Importance.HasValue)
            {
                switch (emailMessage.Importance.Value)
                {
                    case Importances.High:
                        message.Importance = Importance.High; break;
                    case Importances.Low:
                        message.Importance = Importance.Low; break;
                    case Importances.Normal:
                        message.Importance = Importance.Normal; break;
                }
            }

            if (emailMessage.Attachments?.Count > 0)
            {
                // The collection is attached even when no file qualifies, in which case the
                // message carries an empty attachment list.
                var attachments = new MessageAttachmentsCollectionPage();

                message.Attachments = attachments;

                foreach (var att in emailMessage.Attachments)
                {
                    // Embeds only files strictly under 3145728 bytes; larger ones are left for the
                    // upload session in SendMailAsync.
                    if (att.Data != null && att.Data.Length > 0 && att.Data.Length < CUTOFF_FILE_SIZE)
                    {
                        // A blank DisplayName falls back to FileName without its extension, and a
                        // DisplayName without an extension borrows the one from FileName. So
                        // DisplayName Invoice with FileName inv.pdf gives Invoice.pdf, while no
                        // DisplayName gives inv.
                        string name = att.DisplayName;

                        if (string.IsNullOrWhiteSpace(name))
                            name = Path.GetFileNameWithoutExtension(att.FileName);
                        else
                        {
                            string ext = Path.GetExtension(name);
                            if (string.IsNullOrWhiteSpace(ext))
                            {
                                ext = Path.GetExtension(att.FileName);
                                if (!string.IsNullOrWhiteSpace(ext))
                                {
                                    name += ext;
                                }
                            }
                        }
                        // The OData type marks the item as a file attachment for Graph. The MIME
                        // type comes from the extension of FileName, not of the final name.
                        attachments.Add(new FileAttachment
                        {
                            ODataType = "#microsoft.graph.fileAttachment",
                            ContentBytes = att.Data,
                            ContentType = GetMimeType(att.FileName),
                            Name = name,
                        });
                    }
                }
            }


            // Stores the extended property only for a non-blank value, under the same fixed id
            // that GetFilterString and GetMessage use.
            if (!string.IsNullOrWhiteSpace(emailMessage.ExtendedProperty))
            {
                message.SingleValueExtendedProperties = new MessageSingleValueExtendedPropertiesCollectionPage();
                message.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty
                {
                    Id = ExtendedProperty.Property,
                    Value = emailMessage.ExtendedProperty
                });
            }


            return message;
        }

        private string GetExtendedId(string name)
        {
            return ExtendedProperty.Property;
        }

        /// <summary>
        /// Removes the fixed property id from the string and trims what remains.
        /// </summary>
        private string GetExtendedName(string id)
        {
            return id.Replace(ExtendedProperty.Property, "").Trim();
        }

        /// <summary>
        /// Wraps each address in a Recipient with no display name; a null list gives an empty list.
        /// </summary>
        private List<Recipient> GetRecipients(List<string> emailIDs)
        {
            var recipients = new List<Recipient>();
            if (emailIDs != null)
            {
                foreach (var email in emailIDs)
                {
                    recipients.Add(new Recipient
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = email
                        }
                    });
                }
            }
            return recipients;
        }

        /// <summary>
        /// Resolves the sender mailbox in this order: an explicit FromEmailID; then the first
        /// configured mailbox whose FromType matches case-insensitively; then
        /// DefaultEmailIDorUserID. saveToSentItem follows whichever source wins. If all three are
        /// blank, ArgumentNullException is thrown, and the calling method reports it as an error.
        /// </summary>
        private string GetFromUserID(EmailMessageBase emailMessage, out bool saveToSentItem)
        {
            saveToSentItem = true;

            var fromEmailID = emailMessage.FromEmailID;
            if (string.IsNullOrWhiteSpace(fromEmailID))
            {
                if (!string.IsNullOrWhiteSpace(emailMessage.FromType))
                {
                    var mailBox = _settings.Emails?.FirstOrDefault(s => string.Compare(s.FromType, emailMessage.FromType, ignoreCase: true) == 0);
                    if (mailBox != null)
                    {
                        fromEmailID = mailBox.EmailIDorUserID;
                        saveToSentItem = mailBox.SaveToSentItem;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(fromEmailID))
            {
                fromEmailID = _settings.DefaultEmailIDorUserID;
                saveToSentItem = _settings.SaveToSentItem;
            }

            if (string.IsNullOrWhiteSpace(fromEmailID))
                throw new ArgumentNullException("From email id or user id may not be null!");

            return fromEmailID;
        }

        #region File Attachments
        /// <summary>
        /// Looks up the MIME type by file extension with ASP.NET Core's extension table, so a .pdf
        /// name gives application/pdf. An unknown extension leaves output null, which then becomes
        /// application/octet-stream.
        /// </summary>
        private string GetMimeType(string fileName)
        {
            string output = "";
            try
            {
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    new FileExtensionContentTypeProvider().TryGetContentType(fileName, out output);
                }
                output = output ?? "application/octet-stream";
            }
            catch { }
            return output;
        }
        #endregion
    }
}
