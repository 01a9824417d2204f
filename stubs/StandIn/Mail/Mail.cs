// Stand-in for the mail and chat services the notification senders reach: an SMTP sink on its own port that
// keeps each message it receives, and a Slack web hook receiver (POST /slack/{**hook}) that keeps each post.
namespace StandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Hosting;

    /// <summary>
    /// A mail message the SMTP sink received.
    /// </summary>
    public class SinkMail
    {
        public string From { get; set; }
        public List<string> Recipients { get; } = new List<string>();
        public string Data { get; set; }

        public string Subject => Header("Subject");

        public string Header(string name) => Data.Split("\r\n").TakeWhile(l => l.Length > 0)
            .FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?.Substring(name.Length + 1).Trim();
    }

    /// <summary>
    /// The SMTP sink (on its own port) and the Slack web hook receiver (POST /slack/{**hook}).
    /// </summary>
    public static class Mail
    {
        public static ConcurrentQueue<SinkMail> Mails { get; } = new ConcurrentQueue<SinkMail>();
        public static ConcurrentQueue<string> SlackPosts { get; } = new ConcurrentQueue<string>();
        public static int SmtpPort { get; private set; }

        public static void Map(WebApplication app, StandInLog log, int smtpPort)
        {
            var listener = new TcpListener(IPAddress.Loopback, smtpPort);
            listener.Start();
            SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            log.Write($"SMTP sink listening on 127.0.0.1:{SmtpPort}");
            app.Lifetime.ApplicationStopping.Register(listener.Stop);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Serve(client, log));
                }
            });

            app.MapPost("/slack/{**hook}", async (HttpContext ctx) =>
            {
                var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                SlackPosts.Enqueue(body);
                log.Write($"SLACK {ctx.Request.Path}: {body}");
                return Results.Text("ok");
            });
        }

        private static async Task Serve(TcpClient client, StandInLog log)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                await writer.WriteLineAsync("220 127.0.0.1 stand-in SMTP sink");
                var mail = new SinkMail();
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    switch (verb)
                    {
                        case "EHLO":
                        case "HELO":
                            await writer.WriteLineAsync("250 127.0.0.1");
                            break;
                        case "MAIL":
                            mail = new SinkMail { From = Address(line) };
                            await writer.WriteLineAsync("250 OK");
                            break;
                        // The command order is not checked. RCPT and DATA before MAIL still get
                        // 250 and 354 here, where SMTP answers 503 for a bad sequence of commands.
                        case "RCPT":
                            mail.Recipients.Add(Address(line));
                            await writer.WriteLineAsync("250 OK");
                            break;
                        case "DATA":
                            await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            while ((line = await reader.ReadLineAsync()) != null && line != ".")
                            {
                                // SMTP removes the leading dot of every line that starts with one.
                                // Here a dot is removed only from a line that starts with two
                                // dots, so a line such as ".x" keeps its dot.
                                data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            }

                            mail.Data = data.ToString();
                            Mails.Enqueue(mail);
                            var body = mail.Data.Split("\r\n").SkipWhile(l => l.Length > 0).Skip(1).FirstOrDefault(l => l.Length > 0);
                            log.Write($"MAIL to {string.Join(";", mail.Recipients)} subject [{mail.Subject}] body: {body}");
                            await writer.WriteLineAsync("250 OK queued");
                            break;
                        case "QUIT":
                            await writer.WriteLineAsync("221 Bye");
                            return;
                        default:
                            // RSET gets 250 here but does not clear the sender and recipients
                            // gathered so far, as SMTP requires; only the next MAIL starts a new
                            // message.
                            await writer.WriteLineAsync(verb == "RSET" || verb == "NOOP" ? "250 OK" : "502 Command not implemented");
                            break;
                    }
                }
            }
        }

        private static string Address(string line) => line.Substring(line.IndexOf(':') + 1).Trim().Trim('<', '>');
    }
}
