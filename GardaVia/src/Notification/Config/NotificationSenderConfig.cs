/*
 * Describes one notification sender: the sender name to match, an enabled flag, recipients, an
 * email template and a raw settings string. It round-trips through Newtonsoft.Json with the custom
 * converter below. Reading keeps the property defaults for any key that is absent or has the wrong
 * JSON shape. Writing emits the same six camelCase keys.
 */
namespace GardaVia.Notification.Config
{
    using Email.Configuration;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The attribute sends every instance through NotificationSenderConfigJsonConverter, so the key
    /// names come from that converter's literal keys.
    /// </summary>
    [JsonConverter(typeof(NotificationSenderConfigJsonConverter))]
    public class NotificationSenderConfig
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; } = true;
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
        [JsonProperty("bodyBuilder")]
        public string BodyBuilder { get; set; } = string.Empty;
        [JsonProperty("recipients")]
        public List<string> Recipients { get; set; } = new List<string>();
        [JsonProperty("templateConfig")]
        public EmailTemplateConfig TemplateConfig { get; set; } = new EmailTemplateConfig();
        /// <summary>
        /// The meaning of Settings depends on the sender. The email sender parses it as
        /// EmailJsonConfig JSON, and the database sender uses it as a SQL connection string.
        /// </summary>
        [JsonProperty("settings")]
        public string Settings { get; set; } = string.Empty;
    }

    public class NotificationSenderConfigJsonConverter : JsonConverter<NotificationSenderConfig>
    {
        public override void WriteJson(JsonWriter writer, NotificationSenderConfig? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Serializing an anonymous copy rather than value itself keeps JToken.FromObject from
            // choosing this same converter again through the class attribute.
            var newJson = new
            {
                enabled = value.Enabled,
                name = value.Name,
                bodyBuilder = value.BodyBuilder,
                recipients = value.Recipients,
                templateConfig = value.TemplateConfig,
                settings = value.Settings
            };

            JToken.FromObject(newJson, serializer).WriteTo(writer);
        }

        public override NotificationSenderConfig? ReadJson(JsonReader reader, Type objectType, NotificationSenderConfig? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // JObject.Load needs the reader to be at a JSON object; any other token makes it
            // throw.
            var jsonObject = JObject.Load(reader);
            var config = new NotificationSenderConfig
            {
                Enabled = jsonObject["enabled"]?.ToObject<bool>() ?? true,
                Name = jsonObject["name"]?.ToString() ?? string.Empty,
                BodyBuilder = jsonObject["bodyBuilder"]?.ToString() ?? string.Empty,
                Settings = jsonObject["settings"]?.ToString() ?? string.Empty
            };

            // Populate the Recipients if it exists in the JSON
            var recipients = jsonObject["recipients"];
            // Recipients is replaced only when the key holds an array. A string or object value is
            // ignored, and the empty list stays.
            if(recipients != null && recipients.Type == JTokenType.Array)
            {
                config.Recipients = recipients.ToObject<List<string>>(serializer) ?? new List<string>();
            }
            
            // Populate the TemplateConfig if it exists in the JSON
            var templateConfig = jsonObject["templateConfig"];
            // TemplateConfig is replaced only for a JSON object value; otherwise the new
            // EmailTemplateConfig from the initializer stays.
            if(templateConfig != null && templateConfig.Type == JTokenType.Object)
            {
                config.TemplateConfig = templateConfig.ToObject<EmailTemplateConfig>(serializer);
            }

            return config;
        }
    }
}
