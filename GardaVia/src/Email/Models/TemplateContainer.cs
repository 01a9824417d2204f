/*
 * Holds the loaded subject, body and images. Images starts as an empty list, so callers can add to
 * it without checking for null.
 */
using System.Collections.Generic;

namespace GardaVia.Email.Models
{
    public class TemplateContainer
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public List<EmailImage> Images { get; set; }

        public TemplateContainer()
        {
            Images = new List<EmailImage>();
        }
    }
}
