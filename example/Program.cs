/*
 * Runs each integration once, in order, and prints a line after each step. It first reads a JSON
 * settings file and gives each section its own sub-object. Through OAContext it adds a cardholder
 * and a badge, queries the cardholder back and waits for one hardware event. Through CCureContext
 * it adds a personnel and reads it back by its returned id. Last, it sends one status notification
 * through NotificationManager's email sender. An exception at any step ends the run, so later
 * sections never start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.CCure;
using GardaVia.Configuration;
using GardaVia.Email;
using GardaVia.Logging;
using GardaVia.LnlOpenAccess;
using GardaVia.Notification;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.BodyBuilders;
using GardaVia.Notification.Config;
using GardaVia.Notification.Models;
using GardaVia.Notification.Senders;
using GardaVia.PacsCmn.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GardaVia.Example
{
    /// <summary>
    /// Runs each library once against the stand-in: dotnet run --project example [-- settings.json]
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Program).Assembly));
            // Only warnings and errors from the libraries reach the console, so the program's own
            // lines stay readable.
            log4net.LogManager.GetRepository(typeof(Program).Assembly).Threshold = log4net.Core.Level.Warn;
            // The first argument overrides the default file beside the binary. The file must hold
            // "openAccess", "ccure" and "email" objects, one for each section below.
            var settings = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "example.settings.json")));

            // OpenAccess: a cardholder with a badge, read back by a LINQ query, and one hardware event.
            var oa = new OAContext(settings["openAccess"].ToObject<PacsApiJsonConfig>());
            await oa.ConnectAsync();
            var cardholder = oa.AddInstance(new Lnl_Cardholder { FirstName = "Ada", LastName = "Example" });
            // The badge is tied to the cardholder through the ID that AddInstance returned, so the
            // cardholder must be added first.
            var badge = oa.AddInstance(new Lnl_Badge { PERSONID = cardholder.ID.Value, STATUS = new OpenAccessValueMappedProperty { ID = 1 }, TYPE = new OpenAccessValueMappedProperty { ID = 1 } });
            // First throws if no cardholder matches, which ends the run here.
            var found = oa.ExecuteQuery<Lnl_Cardholder>(c => c.LastName == "Example" && c.FirstName == "Ada").First();
            Console.WriteLine($"OpenAccess: cardholder {found.ID} {found.FirstName} {found.LastName}, badge {badge.BADGEKEY}");

            // The TaskCompletionSource turns the event callback into something awaitable.
            // TrySetResult keeps a second matching event from throwing.
            var received = new TaskCompletionSource<OaHardwareEvent>();
            var events = new OaEventQuery<OaHardwareEvent>(oa, "event_source_name eq 'Example'", false);
            events.OnBusinessEventReceived += e => received.TrySetResult(e);
            // Listening starts before the event is sent, so the event cannot arrive unheard.
            await events.StartListeningAsync();
            await oa.SendEventAsync("Example", "Door forced at the lobby");
            // WaitAsync throws a TimeoutException if no matching event arrives within 15 seconds.
            var hardwareEvent = await received.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Console.WriteLine($"OpenAccess: event from {hardwareEvent.event_source_name}: {hardwareEvent.associated_text}");
            await events.StopListeningAsync();
            oa.Disconnect();

            // C-CURE: a personnel, read back.
            var ccure = new CCureContext(settings["ccure"].ToObject<PacsApiJsonConfig>());
            await ccure.ConnectAsync();
            // The call returns the new object's id, and the read-back below queries by that id.
            var id = await ccure.AddCcureInstanceAsync(new Personnel { FirstName = "Grace", LastName = "Example", Name = "Example, Grace", PartitionID = 1 }, "FirstName", "LastName", "Name", "PartitionID");
            var personnel = ccure.ExecuteQuery<Personnel>(p => p.ObjectID == id).First();
            Console.WriteLine($"C-CURE: personnel {personnel.ObjectID} {personnel.Name} {personnel.GUID}");
            ccure.Disconnect();

            // A notification through NotificationManager's email sender.
            var tokenReplacer = new EmailTokenReplacer();
            // The sender config below names body builder "Default", and
            // DefaultNotificationBodyBuilder is the only builder registered here.
            var bodyBuilders = new BodyBuilderFactory(new INotificationBodyBuilder[] { new DefaultNotificationBodyBuilder(tokenReplacer) });
            var senders = new NotificationSenderFactory(new INotificationSender[] { new EmailNotificationSender(new Emailer(new Log4netILoggerAdapter<Emailer>()), bodyBuilders) });
            var config = new NotificationConfig { DefaultOfflineThresholdMinutes = 5 };
            // The client name registered here is the same string that Notify passes as its first
            // argument.
            config.ClientList.Add(new NotifyingClientConfig { Name = "OpenAccess", SystemType = NotifySystemType.Pacs });
            // The "email" settings section is passed as compact JSON text, not as an object.
            config.NotificationSenders.Add(new NotificationSenderConfig
            {
                Name = "Email",
                BodyBuilder = "Default",
                Recipients = { "ops@example.com" },
                TemplateConfig = { Subject = "{{ClientSystem}} is {{Status}}" },
                Settings = settings["email"].ToString(Formatting.None)
            });
            var manager = new NotificationManager(new Log4netILoggerAdapter<NotificationManager>(), senders, config);
            await manager.Notify("OpenAccess", NotificationStatus.Online, "example run");
            Console.WriteLine("Notification: sent 'OpenAccess is Online' to ops@example.com");
        }
    }
}
