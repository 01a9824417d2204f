using System;
using System.Net.Mail;
using System.Text;
using Newtonsoft.Json;

namespace GardaVia.Configuration
{
    /// <summary>
    /// JSON counterpart of EmailConfigElement, with the same fields under camelCase names.
    /// </summary>
    public class EmailJsonConfig
    {
        /// <summary>
        /// Email server name
        /// </summary>
        [JsonProperty("serverName")]
        public string ServerName { get; set; }

        // Email username
        [JsonProperty("username")]
        public string Username { get; set; }

        /// <summary>
        /// Email password
        /// </summary>
        [Encrypt]
        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// Email port can be 25, 587, custom
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; set; }

        /// <summary>
        /// Use SSL or not
        /// </summary>
        [JsonProperty("useSSL")]
        public bool UseSSL { get; set; }

        /// <summary>
        /// Email address email alerts are sent from
        /// </summary>
        [JsonProperty("fromAddress")]
        public string FromAddress { get; set; }

        /// <summary>
        /// The email address(es) to send email alerts to, separated by commas
        /// </summary>
        [JsonProperty("recipients")]
        public string Recipients { get; set; }

        /// <summary>
        /// The email subject for email alerts
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; set; }

        /// <summary>
        /// Message priority (can be High, Low, Normal)
        /// </summary>
        /// <returns>Supported importance levels for message</returns>
        [JsonProperty("priority")]
        public MailPriority Priority { get; set; }

        /// <summary>
        /// Template string for the email report being sent
        /// </summary>
        [JsonProperty("bodyTemplate")]
        public string BodyTemplate { get; set; }

        /// <summary>
        /// File name of the html template to use (located in DataConduIT) for email template
        /// </summary>
        [JsonProperty("bodyTemplateHtmlFile")]
        public string BodyTemplateHtmlFile { get; set; }
        /// <summary>
        /// Serializes the whole object as indented JSON using the JsonProperty names, e.g.
        /// "serverName", with the password written as a fixed mask. Json.NET writes enums as
        /// numbers by default, so Priority High appears as 2.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Environment.NewLine);
            sb.Append("Email Configuration:");
            sb.Append(Environment.NewLine);
            EmailJsonConfig masked = (EmailJsonConfig)MemberwiseClone();
            masked.Password = "********";
            sb.Append(JsonConvert.SerializeObject(masked, Formatting.Indented));

            return sb.ToString();
        }
    }
}
