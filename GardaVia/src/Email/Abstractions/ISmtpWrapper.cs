/*
 * Disposable SMTP abstraction: initialize the host, port, SSL setting and credentials, then send
 * messages asynchronously.
 */
using System;
using System.Net.Mail;
using System.Threading.Tasks;

namespace GardaVia.Email.Abstractions
{
    public interface ISmtpWrapper
        : IDisposable
    {
        Task SendMailAsync(MailMessage message);
        void Initialize(string host, int port, bool enableSsl, string username, string password);
    }
}
