using System;
using System.Threading.Tasks;
using GardaVia.Configuration;
using GardaVia.Email.Models;

namespace GardaVia.Email.Abstractions
{
    /// <summary>
    /// Initialized from configuration, then sends email asynchronously with optional images. It can
    /// also test an address and is disposable.
    /// </summary>
    public interface IEmailer : IDisposable
    {
        void Initialize(EmailJsonConfig config);
        Task SendAsync(string subject, string body, EmailOptions options, System.Collections.Generic.List<EmailImage> images = null);
        bool TestEmailAddress(string address);
    }
}
