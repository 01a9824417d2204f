using System;
using System.Configuration;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace GardaVia.Configuration
{
    /// <summary>
    /// SMTP Configuration section expected in the ZenlerelConfiguration Section of the config
    /// </summary>
    public class EmailConfigElement : ConfigurationElement
    {
        /// <summary>
        /// Email server name
        /// </summary>
        [ConfigurationProperty("ServerName")]
        public string ServerName
        {
            get
            {
                return this["ServerName"] as string;
            }
            set
            {
                this["ServerName"] = value;
            }
        }

        // Email username
        [ConfigurationProperty("Username")]
        public string Username
        {
            get
            {
                return this["Username"] as string;
            }
            set
            {
                this["Username"] = value;
            }
        }

        /// <summary>
        /// Email password
        /// </summary>
        [ConfigurationProperty("Password")]
        public string Password
        {
            get
            {
                return this["Password"] as string;
            }
            set
            {
                this["Password"] = value;
            }
        }

        /// <summary>
        /// Email port can be 25, 587, custom
        /// </summary>
        [ConfigurationProperty("Port")]
        public int Port
        {
            get
            {
                // Convert.ToInt32 returns 0 for null and throws FormatException for non-numeric
                // text.
                return Convert.ToInt32(this["Port"]);
            }
            set
            {
                this["Port"] = value;
            }
        }

        /// <summary>
        /// Use SSL or not
        /// </summary>
        [ConfigurationProperty("UseSSL")]
        public bool UseSSL
        {
            get
            {
                // Convert.ToBoolean returns false for null.
                return Convert.ToBoolean(this["UseSSL"]);
            }
            set
            {
                this["UseSSL"] = value;
            }
        }

        /// <summary>
        /// Email address email alerts are sent from
        /// </summary>
        [ConfigurationProperty("FromAddress")]
        public string FromAddress
        {
            get
            {
                return this["FromAddress"] as string;
            }
            set
            {
                this["FromAddress"] = value;
            }
        }

        /// <summary>
        /// The email address(es) to send email alerts to, separated by commas
        /// </summary>
        [ConfigurationProperty("Recipients")]
        public string Recipients
        {
            get
            {
                // Raw comma-separated text, and callers do any splitting.
                return this["Recipients"] as string;
            }
            set
            {
                this["Recipients"] = value;
            }
        }

        /// <summary>
        /// The email subject for email alerts
        /// </summary>
        [ConfigurationProperty("Subject")]
        public string Subject
        {
            get
            {
                return this["Subject"] as string;
            }
            set
            {
                this["Subject"] = value;
            }
        }

        /// <summary>
        /// Message priority (can be High, Low, Normal)
        /// </summary>
        /// <returns>Supported importance levels for message</returns>
        [ConfigurationProperty("Priority")]
        public MailPriority Priority
        {
            get
            {
                // Direct cast to MailPriority (Normal, Low or High). A stored value of another
                // type throws InvalidCastException.
                return (MailPriority)this["Priority"];
            }
            set
            {
                this["Priority"] = value;
            }
        }

        /// <summary>
        /// Template string for the email report being sent
        /// </summary>
        [ConfigurationProperty("BodyTemplate")]
        public string BodyTemplate
        {
            get
            {
                // Holds the template text itself, while BodyTemplateHtmlFile names a file.
                return this["BodyTemplate"] as string;
            }
            set
            {
                this["BodyTemplate"] = value;
            }
        }

        /// <summary>
        /// File name of the html template to use (located in DataConduIT) for email template
        /// </summary>
        [ConfigurationProperty("BodyTemplateHtmlFile")]
        public string BodyTemplateHtmlFile
        {
            // Unlike the other properties here it has no setter, so it can only come from the
            // configuration file.
            get
            {
                return this["BodyTemplateHtmlFile"] as string;
            }
        }

        /// <summary>
        /// Converts object to string
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Environment.NewLine);
            sb.Append("Email Configuration:");
            sb.Append(Environment.NewLine);

            // Lists every public property through reflection, so new properties appear without
            // changes here. This includes public members inherited from ConfigurationElement, such
            // as ElementInformation.
            foreach (PropertyInfo prop in GetType().GetProperties())
            {
                // A null value prints as an empty string because of ?.ToString. The password is
                // written as a fixed mask instead of its value.
                sb.Append("\t" + prop.Name + ":\t\t" + (prop.Name == nameof(Password) ? "********" : prop.GetValue(this)?.ToString()));
                sb.Append(Environment.NewLine);
            }

            return sb.ToString();
        }
    }
}
