/*
 * Test subclass of OfficeEmailClient that redirects its Graph and login endpoints to a local host.
 * The helpers block on their asynchronous calls. Find goes through the library's own message
 * search, while SubscriptionResource and Attachments query the Graph SDK client from GetClient
 * directly.
 */
using ALVOVIA.EmailCore.Domain;
using ALVOVIA.MicrosoftGraph.Email;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph;
using System.Collections.Generic;
using System.Linq;

namespace ALVOVIA.MicrosoftGraph.Email.Tests
{
    /// <summary>
    /// OfficeEmailClient created as a caller creates it, pointed at the Graph stand-in that
    /// stubs/graph-standin.sh starts. Graph reads the stored attachments and subscriptions, which the
    /// library itself never lists.
    /// </summary>
    public class StandInClient : OfficeEmailClient
    {
        public const string Adele = "adele@contoso.test";
        public const string Megan = "megan@contoso.test";
        public const string Alex = "alex@contoso.test";

        /// <summary>
        /// With no settings given, Adele is the default sender and Megan is the mailbox for the
        /// "support" sender type.
        /// </summary>
        public StandInClient(EmailSetting settings = null) : base(NullLogger<OfficeEmailClient>.Instance, settings ?? Settings(Adele))
        {
            // These are assigned after the base constructor has run.
            GraphUrl = "https://localhost:7443/v1.0";
            LoginUrl = "https://localhost:7443";
        }

        public static EmailSetting Settings(string defaultSender) => new EmailSetting
        {
            AppID = "5f0c6f7e-3c2b-4f8e-9d1a-2b7c9e4a1d30",
            AppSecret = "stand-in-secret",
            TenantID = "contoso",
            DefaultEmailIDorUserID = defaultSender,
            Emails = [new EmailSettingMailbox { FromType = "support", EmailIDorUserID = Megan }]
        };

        /// <summary>
        /// The "N" format gives 32 hexadecimal digits without hyphens.
        /// </summary>
        public static string Tag() => System.Guid.NewGuid().ToString("N");

        /// <summary>
        /// Returns only the first page, at most 50 messages whose subject exactly equals the given
        /// text.
        /// </summary>
        public List<EmailMessageOutput> Find(string mailbox, string subject, string folder = "inbox") =>
            GetMessages(new EmailMessagesInput
            {
                EmailID = mailbox,
                FolderId = folder,
                PageSize = 50,
                Search = new EmailQueryBulider { Subject = new EmailTextQueryBulider { Type = EmailTextQueryTypes.Equal, SearchValue = subject } }
            }).Result.Messages;

        /// <summary>
        /// Single throws if no subscription, or more than one, carries this client state.
        /// </summary>
        public string SubscriptionResource(string clientState) =>
            GetClient().Subscriptions.Request().GetAsync().Result.Single(s => s.ClientState == clientState).Resource;

        /// <summary>
        /// Expanding attachments loads them in the same request. The cast throws if any attachment
        /// is not a file attachment.
        /// </summary>
        public List<FileAttachment> Attachments(string mailbox, string messageId) =>
            GetClient().Users[mailbox].Messages[messageId].Request().Expand("attachments").GetAsync().Result
                .Attachments.Cast<FileAttachment>().ToList();
    }
}
