using Newtonsoft.Json;

namespace GardaVia.Email.Configuration
{
    /// <summary>
    /// Every property defaults to an empty string rather than null.
    /// </summary>
    public class EmailTemplateConfig
    {
        /// <summary>
        /// Name of the template file (file name and extension)
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Folder path of the template file
        /// </summary>
        [JsonProperty("location")]
        public string Location { get; set; } = "";

        /// <summary>
        /// Body text used by StaticTemplateLoader. The file loader reads Name and Location instead.
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; } = "";

        /// <summary>
        /// Email Subject
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; set; } = "";
    }
}
