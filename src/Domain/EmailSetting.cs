using System.Collections.Generic;

namespace ALVOVIA.EmailCore.Domain
{
    /// <summary>
    /// The application's Graph credentials and the mailboxes that OfficeEmailClient sends from.
    /// </summary>
    public class EmailSetting
    {
        public string AppID { get; set; }
        public string AppSecret { get; set; }
        public string TenantID { get; set; }
        /// <summary>
        /// The sender used when a message names neither FromEmailID nor a configured FromType.
        /// </summary>
        public string DefaultEmailIDorUserID { get; set; }
        public bool SaveToSentItem { get; set; }
        /// <summary>
        /// The configured mailboxes, picked by a message's FromType.
        /// </summary>
        public List<EmailSettingMailbox> Emails { get; set; }
    }

    public class EmailSettingMailbox
    {
        public string FromType { get; set; }
        public string EmailIDorUserID { get; set; }
        public bool SaveToSentItem { get; set; }
    }
}
