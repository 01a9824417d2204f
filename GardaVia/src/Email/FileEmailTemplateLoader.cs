/*
 * Reads an email template file into a TemplateContainer, taking the subject from the configured
 * EmailTemplateConfig. It also loads the images in a "<template name>_Images" folder next to the
 * template file. Each LoadAsync overload builds a path and uses the configured name or location
 * for any argument it does not take. Initialize must run first, or _Config is null and every
 * overload fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GardaVia.Email.Models;
using Microsoft.Extensions.Logging;

namespace GardaVia.Email
{
    public class FileEmailTemplateLoader : TemplateLoaderBase
    {
        readonly ILogger<FileEmailTemplateLoader> _Log;
        public FileEmailTemplateLoader(ILogger<FileEmailTemplateLoader> log)
        {
            _Log = log;
        }

        public override Task<TemplateContainer> LoadAsync()
        {
            // Example: Name "alert.html" and Location "C:\T" give "C:\T\alert.html", with images
            // taken from "C:\T\alert_Images".
            var path = GetPath(_Config.Name, _Config.Location);
            return LoadInternal(path, GetDefaultImageFolder(path, _Config.Name));
        }

        public override Task<TemplateContainer> LoadAsync(string name)
        {
            var path = GetPath(name, _Config.Location);
            return LoadInternal(path, GetDefaultImageFolder(path, name));
        }

        public override Task<TemplateContainer> LoadAsync(string name, string location)
        {
            var path = GetPath(name, location);
            return LoadInternal(path, GetDefaultImageFolder(path, name));
        }

        async Task<TemplateContainer> LoadInternal(string fullPath, string imageFolder = null)
        {
            var container = new TemplateContainer();
            // FileMode.Open throws if the template file does not exist, and the failing task
            // carries that exception.
            using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
            using (var sr = new StreamReader(fs))
            {
                container.Body = await sr.ReadToEndAsync().ConfigureAwait(false);
                // The subject always comes from the config, even when a different template name
                // was passed in.
                container.Subject = _Config.Subject;

                if (!string.IsNullOrEmpty(imageFolder))
                {
                    container.Images = LoadImages(imageFolder);
                }

                return container;
            }
        }

        List<EmailImage> LoadImages(string imageFolder)
        {
            var images = new List<EmailImage>();

            // A missing image folder is not an error; the template simply has no images.
            if (!Directory.Exists(imageFolder))
            {
                return images;
            }

            // PNG files come before JPG files, and no other file types are loaded.
            images.AddRange(LoadImagesOfType(imageFolder, "png"));
            images.AddRange(LoadImagesOfType(imageFolder, "jpg"));

            return images;
        }

        List<EmailImage> LoadImagesOfType(string imageFolder, string ext)
        {
            var images = new List<EmailImage>();

            foreach (var img in Directory.GetFiles(imageFolder, $"*.{ext}"))
            {
                try
                {
                    var image = new EmailImage();
                    image.Name = Path.GetFileNameWithoutExtension(img);
                    image.MimeType = $"image/{ext}";

                    // All the bytes are read first and the file is released, so the MemoryStream
                    // can outlive this call.
                    var bytes = File.ReadAllBytes(img);
                    image.ImageStream = new MemoryStream(bytes);

                    images.Add(image);
                }
                catch (System.Exception ex)
                {
                    // A file that fails to load is logged and left out, and the remaining images
                    // still load.
                    _Log.LogError(ex, $"Failed to load image {img}.{ext}");
                }
            }

            return images;
        }

        private string GetPath(string name, string path)
        {
            // set default to app directory location (directory can be null)
            if (string.IsNullOrEmpty(path))
            {
                // An empty or null location means the current working directory. If name is a
                // rooted path, Path.Combine returns it unchanged.
                path = Directory.GetCurrentDirectory();
            }

            return Path.Combine(path, name);
        }

        string GetDefaultImageFolder(string templatePath, string templateName)
        {
            var directoryName = Path.GetDirectoryName(templatePath);
            if (string.IsNullOrEmpty(directoryName))
            {
                // If the template path has no directory part, this falls back to the parent of the
                // current directory, not the current directory itself.
                directoryName = Path.GetDirectoryName(Directory.GetCurrentDirectory());
            }

            if (string.IsNullOrEmpty(directoryName))
            {
                directoryName = string.Empty;
            }

            return Path.Combine(directoryName, $"{Path.GetFileNameWithoutExtension(templateName)}_Images");
        }
    }
}
