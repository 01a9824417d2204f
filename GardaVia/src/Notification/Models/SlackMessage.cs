/*
 * Payload shapes for a Slack incoming webhook: a message with top-level text and a list of blocks.
 * By default each block is a "section" holding "mrkdwn" text.
 */
namespace GardaVia.Notification.Models
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class SlackMessage
    {
        [JsonProperty("text")]
        public string Text { get; set; } = string.Empty;
        [JsonProperty("blocks")]
        public List<SlackMessageBlock> Blocks { get; set; } = new List<SlackMessageBlock>();
    }

    public class SlackMessageBlock
    {
        [JsonProperty("type")]
        public string Type { get; set; } = "section";
        [JsonProperty("text")]
        public SlackMessageText Text { get; set; } = new SlackMessageText();

        public SlackMessageBlock()
        {
        }

        /// <summary>
        /// Only the inner text is set. The block type "section" and the text type "mrkdwn" come
        /// from the initializers.
        /// </summary>
        public SlackMessageBlock(string text)
        {
            Text.Text = text;
        }
    }

    public class SlackMessageText
    {
        [JsonProperty("type")]
        public string Type { get; set; } = "mrkdwn";
        [JsonProperty("text")]
        public string Text { get; set; } = string.Empty;
    }
}
