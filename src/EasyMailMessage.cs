/*
 * Carries one queued recipient row as plain strings, filled by the service's send passes from
 * query columns and handed to the mail senders.
 */
namespace EasySchoolMailService
{
    public class EasyMailMessage
    {
        public string MessageId { get; set; }
        public string Subject{ get; set; }
        public string Body{ get; set; }
        public string CredentialUserName { get; set; }
        public string CredentialPassword{ get; set; }
        /// <summary>
        /// For messages this holds "to^cc|cc"; for newsletters, one address.
        /// </summary>
        public string EmailAddress{ get; set; }
        public string MessageSentID{ get; set; }
        public string Attachments { get; set; }
        public string SmtpHost{ get; set; }
        public string SmtpPort{ get; set; }
        public string SentFromDisplayName{ get; set; }
        public string SentFromEmailAddress{ get; set; }
        public string EnableSSL{ get; set; }
        
    }
}
