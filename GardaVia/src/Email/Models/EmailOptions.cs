using System.Collections.Generic;
using System.Net.Mail;

namespace GardaVia.Email.Models
{
    /// <summary>
    /// Per-message send options. The lists start empty rather than null so callers can append to
    /// them directly. IncludeDefaultRecipients decides whether configured recipients are added.
    /// </summary>
    public class EmailOptions
    {
        /// <summary>
        /// Indicate if the message is html (default true)
        /// </summary>
        public bool IsHtml { get; set; } = true;

        /// <summary>
        /// List of emails to send this email to
        /// </summary>
        public List<string> To { get; set; } = new List<string>();

        /// <summary>
        /// List of emails to cc on this email
        /// </summary>
        public List<string> CC { get; set; } = new List<string>();

        /// <summary>
        /// List of emails to bcc on this email
        /// </summary>
        public List<string> BCC { get; set; } = new List<string>();

        /// <summary>
        /// List of attachments to include (use `Attachment.CreateAttachmentFromString` to create attachments from JSON)
        /// </summary>
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();

        /// <summary>
        /// Include email addresses specified in configuration as recipients (default true)
        /// </summary>
        public bool IncludeDefaultRecipients { get; set; } = true;
    }
}
