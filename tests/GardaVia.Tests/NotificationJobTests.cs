/*
 * Checks NotificationManager end to end. Mail goes to the SMTP listener at Mail.SmtpPort, and
 * webhook posts go under _standIn.BaseUrl; the test reads both back from Mail.Mails and
 * Mail.SlackPosts. ComposeManager builds the body-builder and sender factories and a
 * NotificationConfig from JSON. Later tests add clients, send notices concurrently, or drive
 * Emailer, the template loaders and DatabaseNotificationSender directly. Every result is awaited
 * through StandInFixture.WaitFor, because sending is asynchronous and other tests write to the
 * same mail and post lists.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.Email;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Exceptions;
using GardaVia.Email.Models;
using GardaVia.Configuration;
using GardaVia.Logging;
using GardaVia.Notification;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.BodyBuilders;
using GardaVia.Notification.Config;
using GardaVia.Notification.Models;
using GardaVia.Notification.Senders;
using Newtonsoft.Json;
using StandIn;
using Xunit;

namespace GardaVia.Tests
{
    [Collection("StandIn")]
    public class NotificationJobTests
    {
        private readonly StandInFixture _standIn;

        public NotificationJobTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// The from parameter lets each client's sender mail from its own address, so the tests can
        /// tell concurrent mails apart.
        /// </summary>
        private EmailJsonConfig SmtpConfig(string from = "pacs@example.com") => new EmailJsonConfig
        {
            ServerName = "127.0.0.1",
            Port = Mail.SmtpPort,
            FromAddress = from,
            Recipients = "",
            Subject = "Default subject"
        };

        /// <summary>
        /// Callers assert NotNull on the result or read from it, so WaitFor can return null when no
        /// matching mail arrives.
        /// </summary>
        private static Task<SinkMail> MailWithSubject(string subject) =>
            StandInFixture.WaitFor(() => Mail.Mails.FirstOrDefault(m => m.Subject == subject));

        /// <summary>
        /// The config is serialized and read back as NotificationConfig, so the JSON field names
        /// are exercised. The Email sender's settings are themselves a JSON string of
        /// EmailJsonConfig. bodyBuilder picks one of the three builders by name. The Database
        /// sender is disabled, so only Email and SlackWebHook send.
        /// </summary>
        private NotificationManager ComposeManager(string clientName, string templateFolder, string emailBodyBuilder = "Html")
        {
            var tokenReplacer = new EmailTokenReplacer();
            var bodyBuilders = new BodyBuilderFactory(new INotificationBodyBuilder[]
            {
                new DefaultNotificationBodyBuilder(tokenReplacer),
                new HtmlTemplateNotificationBodyBuilder(new FileEmailTemplateLoader(new Log4netILoggerAdapter<FileEmailTemplateLoader>()), tokenReplacer),
                new MarkdownNotificationBodyBuilder(new StaticTemplateLoader(), tokenReplacer),
            });
            var senders = new NotificationSenderFactory(new INotificationSender[]
            {
                new EmailNotificationSender(new Emailer(new Log4netILoggerAdapter<Emailer>()), bodyBuilders),
                new SlackWebHookNotificationSender(bodyBuilders, new Log4netILoggerAdapter<SlackWebHookNotificationSender>()),
                new DatabaseNotificationSender(),
            });
            var json = JsonConvert.SerializeObject(new
            {
                defaultThresholdMinutes = 5,
                clientList = new[] { new { name = clientName, offlineThresholdMinutes = 1, systemType = "Pacs" } },
                notificationSenders = new object[]
                {
                    new
                    {
                        name = "Email", bodyBuilder = emailBodyBuilder, recipients = new[] { "ops@example.com" },
                        templateConfig = new { name = "Alert.html", location = templateFolder, subject = "{{ClientSystem}} is {{Status}}" },
                        settings = JsonConvert.SerializeObject(SmtpConfig())
                    },
                    new
                    {
                        name = "SlackWebHook", recipients = new[] { _standIn.BaseUrl + "slack/hooks/ops" },
                        templateConfig = new { content = "# {{ClientSystem}} went {{Status}}\n{{#each Errors}}{{@key}} ({{this}})\n{{/each}}" }
                    },
                    new { name = "Database", enabled = false, settings = "Server=127.0.0.1,1;Connect Timeout=1" },
                }
            });
            return new NotificationManager(new Log4netILoggerAdapter<NotificationManager>(), senders, JsonConvert.DeserializeObject<NotificationConfig>(json));
        }

        /// <summary>
        /// Records every HealthStatusSystem that the manager publishes to subscribers, in order.
        /// </summary>
        private class Recorder : IObserver<HealthStatusSystem>
        {
            public List<HealthStatusSystem> Seen { get; } = new List<HealthStatusSystem>();
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(HealthStatusSystem value) => Seen.Add(value);
        }

        [Fact]
        public async Task OfflineThenOnlineIsSentThroughEmailAndSlack()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "Alert.html"), "<p>{{ClientSystem}} ({{SystemType}}) {{Status}}: {{Message}}</p>");
            var manager = ComposeManager("Lobby panel", folder);
            var recorder = new Recorder();
            manager.Subscribe(recorder);
            // Shortens this client's offline timer, so the offline notice is sent within the test
            // after SetSystemOffline.
            manager.GetClient("Lobby panel").OfflineTimer.Interval = 100;

            manager.SetSystemOffline("Lobby panel", "connection refused");
            // A name with no client is ignored rather than throwing.
            manager.SetSystemOffline("Unknown system", "ignored");

            var offline = await MailWithSubject("Lobby panel is Offline");
            Assert.NotNull(offline);
            Assert.Contains("ops@example.com", offline.Recipients);
            Assert.Contains("Lobby panel (Pacs) Offline", offline.Data);
            var slack = await StandInFixture.WaitFor(() => Mail.SlackPosts.FirstOrDefault(p => p.Contains("Lobby panel went Offline")));
            // The webhook template lists each error with its count, so one "connection refused"
            // renders with (1).
            Assert.Contains("connection refused (1)", slack);
            Assert.Equal(NotificationStatus.Offline, manager.GetCurrentStatus("Lobby panel"));

            await manager.SetSystemOnline("Lobby panel");
            Assert.NotNull(await MailWithSubject("Lobby panel is Online"));
            // Subscribers see the offline change first and the online change second.
            Assert.Equal(new[] { false, true }, recorder.Seen.Select(s => s.Online));
            Assert.All(recorder.Seen, s => Assert.Equal(NotifySystemType.Pacs, s.SystemType));

            // The assert expects this Unknown notice, sent after SetSystemOnline, to render the
            // status as Online.
            await manager.Notify("Lobby panel", NotificationStatus.Unknown, "restarted");
            Assert.NotNull(await StandInFixture.WaitFor(() => Mail.Mails.FirstOrDefault(m => m.Data.Contains("Online: restarted"))));
        }

        [Fact]
        public async Task ClientAddedLaterGetsTheSharedSenders()
        {
            var manager = ComposeManager("First", Path.GetTempPath(), "Default");
            // The added client's config lists no senders.
            manager.AddClient("Late client", new NotifyingClientConfig { Name = "Late client" });

            await manager.Notify("Late client", NotificationStatus.Offline, "late");

            Assert.NotNull(await StandInFixture.WaitFor(() => Mail.SlackPosts.FirstOrDefault(p => p.Contains("Late client went Online"))));
            // Adding a second client with the same name throws.
            Assert.Throws<GardaVia.Notification.Exceptions.NotificationClientAlreadyExistsException>(() => manager.AddClient("Late client", new NotifyingClientConfig()));

            manager.GetClient("Late client").OfflineTimer.Interval = 100;
            manager.SetSystemOffline("Late client", "disk full");
            // The offline timer must be shortened again for this client. The Default body builder
            // renders each error as a list item.
            Assert.Contains("<li>disk full</li>", (await MailWithSubject("Late client is Offline")).Data);
        }

        [Fact]
        public async Task ClientsNotifyingAtOnceKeepTheirOwnSenderSettings()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "Alert.html"), "<p>{{ClientSystem}} {{Status}}</p>");
            var manager = ComposeManager("First", folder);
            var names = new[] { "North", "South" };
            foreach (var name in names)
            {
                // Each client gets its own Email sender, with its own recipient, from-address and
                // subject template.
                manager.AddClient(name, new NotifyingClientConfig { Name = name, NotificationSenders = { new NotificationSenderConfig {
                    Name = "Email", BodyBuilder = "Html", Recipients = { name + "-ops@example.com" }, Settings = JsonConvert.SerializeObject(SmtpConfig(name + "-pacs@example.com")),
                    TemplateConfig = new Email.Configuration.EmailTemplateConfig { Name = "Alert.html", Location = folder, Subject = name + " gate: {{ClientSystem}}" } } } });
            }

            // Both notices run concurrently. Each mail must still carry its own client's From and
            // Subject, so settings must not leak between clients.
            await Task.WhenAll(names.Select(name => manager.Notify(name, NotificationStatus.Unknown)));

            foreach (var name in names)
            {
                var mail = await StandInFixture.WaitFor(() => Mail.Mails.FirstOrDefault(m => m.Recipients.Contains(name + "-ops@example.com")));
                Assert.Equal(new[] { name + "-pacs@example.com", $"{name} gate: {name}" }, new[] { mail?.From, mail?.Subject });
            }
        }

        [Fact]
        public async Task EmailWithFileTemplateAttachesItsImages()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The loader looks for images in a folder named after the template with "_Images"
            // added, and the cid:logo reference matches the image file's name without its
            // extension.
            File.WriteAllText(Path.Combine(folder, "Report.html"), "<img src=\"cid:logo\"/> Report for {{Site}} on {{When}}");
            Directory.CreateDirectory(Path.Combine(folder, "Report_Images"));
            File.WriteAllBytes(Path.Combine(folder, "Report_Images", "logo.png"), new byte[] { 137, 80, 78, 71 });
            var loader = new FileEmailTemplateLoader(new Log4netILoggerAdapter<FileEmailTemplateLoader>());
            var template = await loader.Initialize(new Email.Configuration.EmailTemplateConfig { Name = "Report.html", Location = folder, Subject = "Site report {{Site}}" }).LoadAsync();
            var replacer = new EmailTokenReplacer();
            var data = new { Site = "HQ", When = new DateTime(2026, 1, 2) };

            using (var emailer = new Emailer(new Log4netILoggerAdapter<Emailer>(), SmtpConfig()))
            {
                var options = new EmailOptions();
                // The semicolon-separated entry after the valid address is dropped, so only the
                // valid one reaches the recipients.
                options.To.Add("a@example.com;not-an-address");
                // The "dd.MM.yyyy" format applies to the When token, which gives 02.01.2026 in the
                // body.
                await emailer.SendAsync(replacer.Replace(template.Subject, data), replacer.Replace(template.Body, "dd.MM.yyyy", data), options, template.Images);
            }

            var mail = await MailWithSubject("Site report HQ");
            Assert.Equal(new[] { "a@example.com" }, mail.Recipients);
            Assert.Contains("Content-ID: <logo>", mail.Data);
            Assert.Contains("Report for HQ on 02.01.2026", mail.Data);
        }

        [Fact]
        public async Task EmailWithStaticTemplateAndAddressErrors()
        {
            var template = await new StaticTemplateLoader().Initialize(new Email.Configuration.EmailTemplateConfig { Content = "Static {{X}}", Subject = "Static subject" }).LoadAsync();
            using (var emailer = new Emailer(new Log4netILoggerAdapter<Emailer>(), SmtpConfig()))
            {
                // IsHtml = false sends the filled static template as plain text.
                await emailer.SendAsync(template.Subject, new EmailTokenReplacer().Replace(template.Body, new { X = 42 }), new EmailOptions { To = { "b@example.com" }, IsHtml = false });
                // This call's only recipient is rejected, which leaves no valid recipient and
                // throws.
                await Assert.ThrowsAsync<NoValidEmailAddressException>(() => emailer.SendAsync("none", "x", new EmailOptions { To = { "nobody@localhost" } }));
            }

            Assert.Contains("Static 42", (await MailWithSubject("Static subject")).Data);
            using (var badFrom = new Emailer(new Log4netILoggerAdapter<Emailer>(), SmtpConfig("not an address")))
            {
                // A from-address that cannot be parsed is refused before any recipient is used.
                await Assert.ThrowsAsync<InvalidFromAddressException>(() => badFrom.SendAsync("s", "b", new EmailOptions { To = { "c@example.com" } }));
            }
        }

        [Fact]
        public async Task DatabaseSenderWritesThroughSqlClient()
        {
            // No SQL Server runs here: the sender must get as far as opening the connection.
            var sender = new DatabaseNotificationSender();
            // Port 1 and a 1-second connect timeout make the connection attempt fail quickly.
            sender.Initialize(new NotificationSenderConfig { Name = "Database", Settings = "Server=127.0.0.1,1;Connect Timeout=1", Recipients = { "db" } });

            await Assert.ThrowsAsync<SqlException>(() => sender.SendAsync(new NotificationData { ClientSystem = "x" }, "m"));
        }
    }
}
