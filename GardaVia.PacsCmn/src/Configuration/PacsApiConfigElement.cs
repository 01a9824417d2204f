/*
 * Maps the attributes of one configuration element to typed properties for an access-control
 * server's API, a separate events API, OAuth client settings and a database connection. Each
 * property reads and writes the element's indexer under a key that repeats its
 * ConfigurationProperty name. String values pass through unchanged. The two enum properties are
 * parsed from their stored text, the port is cast to int, and the Windows-authentication flag is
 * converted to bool. A nested retry-policy element gets its defaults in the constructor.
 */
using System.Configuration;

namespace GardaVia.PacsCmn.Configuration
{
    /// <summary>
    /// Configuration element for the access-control (PACS) server API and database connection.
    /// </summary>
    public class PacsApiConfigElement : ConfigurationElement
    {
        public PacsApiConfigElement()
        {
            // Default retry policy, set in the constructor, applies when the config does not
            // override PollyPolicyConfig.
            PollyPolicyConfig = new PollyPolicyConfigElement()
            {
                RetryCount = 3,
                RetryPow = 3,
                RetryMult = 30
            };
        }
        /// <summary>
        /// The indexer key must stay identical to the attribute name above it. Renaming only one of
        /// them makes the property read a different entry from the one the configuration fills.
        /// </summary>
        [ConfigurationProperty("ApiUsername")]
        public string ApiUsername
        {
            get => ((string)(this["ApiUsername"]));
            set => this["ApiUsername"] = value;
        }

        [ConfigurationProperty("ApiPassword")]
        public string ApiPassword
        {
            get => ((string)(this["ApiPassword"]));
            set => this["ApiPassword"] = value;
        }

        [ConfigurationProperty("ApiPasswordUnencrypted")]
        public string ApiPasswordUnencrypted
        {
            get => ((string)(this["ApiPasswordUnencrypted"]));
            set => this["ApiPasswordUnencrypted"] = value;
        }

        [ConfigurationProperty("ApiServer")]
        public string ApiServer
        {
            get => ((string)(this["ApiServer"]));
            set => this["ApiServer"] = value;
        }

        [ConfigurationProperty("ApiKey")]
        public string ApiKey
        {
            get => ((string)(this["ApiKey"]));
            set => this["ApiKey"] = value;
        }

        /// <summary>
        /// The EventsApi properties repeat the Api user, password and server set for a second
        /// endpoint. Each is stored under its own key, so the two sets never share values.
        /// </summary>
        [ConfigurationProperty("EventsApiUsername")]
        public string EventsApiUsername
        {
            get => ((string)(this["EventsApiUsername"]));
            set => this["EventsApiUsername"] = value;
        }

        [ConfigurationProperty("EventsApiPassword")]
        public string EventsApiPassword
        {
            get => ((string)(this["EventsApiPassword"]));
            set => this["EventsApiPassword"] = value;
        }

        [ConfigurationProperty("EventsApiPasswordUnencrypted")]
        public string EventsApiPasswordUnencrypted
        {
            get => ((string)(this["EventsApiPasswordUnencrypted"]));
            set => this["EventsApiPasswordUnencrypted"] = value;
        }

        [ConfigurationProperty("EventsApiServer")]
        public string EventsApiServer
        {
            get => ((string)(this["EventsApiServer"]));
            set => this["EventsApiServer"] = value;
        }

        /// <summary>
        /// Client id, secret and authority are kept apart from the user and password pairs above.
        /// Nothing in this element links one set to the other.
        /// </summary>
        [ConfigurationProperty("ClientId")]
        public string ClientId
        {
            get => ((string)(this["ClientId"]));
            set => this["ClientId"] = value;
        }

        [ConfigurationProperty("ClientSecret")]
        public string ClientSecret
        {
            get => ((string)(this["ClientSecret"]));
            set => this["ClientSecret"] = value;
        }

        [ConfigurationProperty("ClientSecretUnencrypted")]
        public string ClientSecretUnencrypted
        {
            get => ((string)(this["ClientSecretUnencrypted"]));
            set => this["ClientSecretUnencrypted"] = value;
        }

        [ConfigurationProperty("AuthenticationAuthority")]
        public string AuthenticationAuthority
        {
            get => ((string)(this["AuthenticationAuthority"]));
            set => this["AuthenticationAuthority"] = value;
        }

        [ConfigurationProperty("PacsType")]
        public PacsTypes PacsType
        {
            // The setter stores the boxed enum, whose ToString gives its member name. Parse turns
            // that name back, so a value set in code reads back unchanged, and so does a name
            // written in the config text.
            get
            {
                // Enum.Parse throws if the stored text does not name a PacsTypes member. ToString
                // throws if the value is null.
                var value = this["PacsType"].ToString();
                // Enum.Parse also accepts a numeric string such as "2" and returns that value even
                // when no member has it. The comparison is case-sensitive.
                return (PacsTypes)System.Enum.Parse(typeof(PacsTypes), value);
            }
            set => this["PacsType"] = value;
        }

        [ConfigurationProperty("PacsApiType")]
        public PacsApis PacsApiType
        {
            get
            {
                // Same rule as PacsType: the stored text must name a PacsApis member.
                var value = this["PacsApiType"].ToString();
                // The text must match a PacsApis member name with the same casing.
                return (PacsApis)System.Enum.Parse(typeof(PacsApis), value);
            }
            set => this["PacsApiType"] = value;
        }

        /// <summary>
        /// Server, name, user, password and port are separate entries, so a connection string is
        /// built elsewhere from them.
        /// </summary>
        [ConfigurationProperty("DatabaseServer")]
        public string DatabaseServer
        {
            get => ((string)(this["DatabaseServer"]));
            set => this["DatabaseServer"] = value;
        }

        [ConfigurationProperty("DatabaseName")]
        public string DatabaseName
        {
            get => ((string)(this["DatabaseName"]));
            set => this["DatabaseName"] = value;
        }

        [ConfigurationProperty("DatabaseUser")]
        public string DatabaseUser
        {
            get => ((string)(this["DatabaseUser"]));
            set => this["DatabaseUser"] = value;
        }

        [ConfigurationProperty("DatabasePassword")]
        public string DatabasePassword
        {
            get => ((string)(this["DatabasePassword"]));
            set => this["DatabasePassword"] = value;
        }

        [ConfigurationProperty("DatabasePort")]
        public int DatabasePort
        {
            // The direct cast throws when the stored value is not a boxed int.
            get => ((int)(this["DatabasePort"]));
            // The setter stores a boxed int, so a value set in code passes the cast in the getter.
            set => this["DatabasePort"] = value;
        }

        [ConfigurationProperty("DatabaseWindowsAuthentication")]
        public bool DatabaseWindowsAuthentication
        {
            // Convert.ToBoolean accepts stored strings such as "true"; a missing value gives
            // false.
            get => System.Convert.ToBoolean(this["DatabaseWindowsAuthentication"]);
            set => this["DatabaseWindowsAuthentication"] = value;
        }

        /// <summary>
        /// With IsRequired false, the configuration may leave this element out.
        /// </summary>
        [ConfigurationProperty("PollyPolicyConfig", DefaultValue = null, IsRequired = false)]
        public PollyPolicyConfigElement PollyPolicyConfig
        {
            // The cast passes a null stored value through, so callers reading RetryCount must
            // handle a null element.
            get => ((PollyPolicyConfigElement)(this["PollyPolicyConfig"]));
            set => this["PollyPolicyConfig"] = value;
        }
    }
}
