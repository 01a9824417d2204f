/*
 * Holds one inline email image: its name, MIME type and bytes.
 */
using System.IO;

namespace GardaVia.Email.Models
{
    public class EmailImage
    {
        public string Name { get; set; }

        public string MimeType { get; set; }

        public MemoryStream ImageStream { get; set; }
    }
}
