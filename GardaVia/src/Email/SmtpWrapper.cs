/*
 * Holds one SmtpClient behind ISmtpWrapper. Initialize must run before SendMailAsync, since
 * _client stays null until then. Dispose tolerates a client that was never created.
 */
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using GardaVia.Email.Abstractions;

namespace GardaVia.Email
{
    /// <summary>
    /// Sends mail through System.Net.Mail's SmtpClient.
    /// </summary>
    public class SmtpWrapper : ISmtpWrapper
    {
        private SmtpClient _client;

        public void Initialize(string host, int port, bool enableSsl, string username, string password)
        {
            _client = new SmtpClient(host, port) { EnableSsl = enableSsl };
            // With an empty user name no credentials are set, so mail goes out unauthenticated.
            if (!string.IsNullOrEmpty(username))
            {
                _client.Credentials = new NetworkCredential(username, password);
            }
        }

        public Task SendMailAsync(MailMessage message)
        {
            return _client.SendMailAsync(message);
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
