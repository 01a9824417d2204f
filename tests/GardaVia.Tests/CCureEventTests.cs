/*
 * Exercises live C-CURE event delivery and API status monitoring against the server that
 * StandInFixture runs, using a context connected through CCureSetup. Several listeners are opened
 * on one context before anything is triggered, each feeding a thread-safe queue, because events
 * arrive on background threads. Assertions then poll those queues through StandInFixture.WaitFor
 * rather than reading them at once. The monitor tests start StartMonitoringAsync without awaiting
 * it, wait for OnPacsApiStatusChange to fire, and then stop the monitor.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GardaVia.CCure;
using GardaVia.Configuration;
using GardaVia.PacsCmn;
using StandIn;
using Xunit;

namespace GardaVia.Tests
{
    [Collection("StandIn")]
    public class CCureEventTests
    {
        /// <summary>
        /// The device id the server reports for door 1301; status and access events for that door
        /// carry it in DeviceId and DoorGuid.
        /// </summary>
        private const string Door1301Guid = "c0c0e000-0000-4000-8000-000000001301";
        private readonly StandInFixture _standIn;

        public CCureEventTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task X8_LiveEventQueries_ReaderModeListener_AndUnmatchedPredicateDrops()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var tag = CCureSetup.Tag();
            var journal = new ConcurrentQueue<JournalGenericEvent>();
            var access = new ConcurrentQueue<AccessEvent>();
            var status = new ConcurrentQueue<StatusChangeEvent>();
            var modes = new ConcurrentQueue<ReaderModeChangeEvent>();

            // The predicate filters on the exact description, so the non-matching "not the
            // heartbeat" message sent below must never reach journal.
            using var journalQuery = ctx.GetEventQuery<JournalGenericEvent>(j => j.Description == "heartbeat " + tag);
            journalQuery.HardwareEventReceived += journal.Enqueue;
            journalQuery.StartListen();
            using var accessQuery = ctx.GetEventQuery<AccessEvent>("CardAdmitted, CardRejected");
            // The string limits this query to card admitted and rejected messages, so the door
            // mode change below is not expected here.
            await accessQuery.StartListenAsync(e => { access.Enqueue((AccessEvent)e); return Task.CompletedTask; });
            using var statusQuery = ctx.GetEventQuery<StatusChangeEvent>();
            statusQuery.HardwareEventReceived += status.Enqueue;
            // A null callback still delivers events to HardwareEventReceived subscribers, which is
            // how status is filled.
            await statusQuery.StartListenAsync(null);
            ctx.OnReaderModeChange += modes.Enqueue;
            ctx.StartReaderModeChangeListener();

            // Every message and swipe is sent only after all listeners have started, so none of
            // them can be missed.
            ctx.SendEvent("", "not the heartbeat " + tag);
            ctx.SendEvent("", "heartbeat " + tag);
            CCureApi.Current.Swipe(10001, 1301);
            // 987654321 is a card with no credential, so this swipe is the rejected one checked
            // below.
            CCureApi.Current.Swipe(987654321, 1301, "OutDirection");
            var door = ctx.ExecuteQuery<Door>(d => d.ObjectID == 1301).Single();
            door.SetReaderMode(DoorAccessModes.Unlocked);

            var unlocked = await StandInFixture.WaitFor(() => modes.FirstOrDefault(m => m.ReaderMode == DoorAccessModes.Unlocked));
            Assert.Equal(1301, ((Door)unlocked.Reader).ObjectID);
            var changed = await StandInFixture.WaitFor(() => status.FirstOrDefault(s => s.EventText == "Unlocked"));
            Assert.Equal(Door1301Guid, changed.DeviceId);
            Assert.NotNull(await StandInFixture.WaitFor(() => status.FirstOrDefault(s => s.EventText == "Logged")));
            // The unfiltered status query sees the mode change and the journal messages but none
            // of the card swipes.
            Assert.DoesNotContain(status, s => s.Notification.MessageType.StartsWith("Card"));

            // Returning null until both swipes have arrived makes WaitFor keep polling.
            await StandInFixture.WaitFor(() => access.Count == 2 ? access : null);
            var admitted = access.Single(a => a.AccessGranted);
            Assert.Equal(("10001", Door1301Guid, AccessDirection.InDirection), (admitted.BadgeId, admitted.DoorGuid, admitted.Direction));
            var rejected = access.Single(a => !a.AccessGranted);
            // The unknown card comes back with BadgeId "-1" and no cardholder id, and it keeps the
            // OutDirection it was swiped with.
            Assert.Equal(("-1", AccessDirection.OutDirection, (string)null), (rejected.BadgeId, rejected.Direction, rejected.CardholderInternalId));

            // A swipe whose cardholder is deleted before the event is read names no cardholder.
            int gone = ctx.AddCcureInstance(new Personnel { FirstName = "Gus", LastName = "Gone-" + tag }, "FirstName", "LastName");
            var goner = ctx.ExecuteQuery<Personnel>(p => p.ObjectID == gone).Single();
            goner.AssignCredential(new Credential { BadgeID = 900000 + gone }, "BadgeID");
            CCureApi.Current.Swipe(900000 + gone, 1301);
            // The event is taken off the queue before the person is deleted, so the null
            // cardholder id is checked after the delete.
            var orphan = await StandInFixture.WaitFor(() => access.FirstOrDefault(a => a.BadgeId == (900000 + gone).ToString()));
            ctx.DeleteInstance(goner);
            Assert.Null(orphan.CardholderInternalId);

            // The journal message that does not match the predicate never reaches the handler.
            await StandInFixture.WaitFor(() => journal.FirstOrDefault());
            Assert.Equal(new[] { "heartbeat " + tag }, journal.Select(j => ((IEvent)j).Description));

            door.SetReaderMode(DoorAccessModes.Locked);
            Assert.NotNull(await StandInFixture.WaitFor(() => modes.FirstOrDefault(m => m.ReaderMode == DoorAccessModes.Locked)));

            // With a reader list, only the listed doors' mode changes come through.
            var dataCenter = ctx.ExecuteQuery<Door>(d => d.ObjectID == 1302).Single();
            var listed = new ConcurrentQueue<ReaderModeChangeEvent>();
            ctx.OnReaderModeChange += listed.Enqueue;
            ctx.StartReaderModeChangeListener(new List<IReader> { dataCenter });
            door.SetReaderMode(DoorAccessModes.Locked);
            dataCenter.SetReaderMode(DoorAccessModes.Locked);
            // Waiting for the first listed event alone is not enough to prove that door 1301 is
            // filtered out.
            await StandInFixture.WaitFor(() => listed.FirstOrDefault());
            // The delay gives any mode change for the unlisted door 1301 time to arrive before the
            // list is checked.
            await Task.Delay(500);
            Assert.Equal(new[] { 1302L }, listed.Select(m => ((Door)m.Reader).ObjectID));
            ctx.StopReaderModeChangeListener();
            journalQuery.StopListen();
        }

        [Fact]
        public async Task X9_ApiMonitor_OnlineByHeartbeatEcho_AndByQueryOnlyPolling()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var heartbeat = "monitor heartbeat " + CCureSetup.Tag();
            var seen = new ConcurrentQueue<string>();
            // The full monitor sends HeartbeatMessage as a journal message and is expected to
            // report Online once it sees that message come back.
            var full = ctx.GetApiMonitor(new ApiMonitoringConfigElement
            {
                HeartbeatMessage = heartbeat, PollingTimeMinutes = 1, ResponseTimeoutSeconds = 5, MonitoringType = PacsMonitoringOptions.HardwareSoftwareEvents
            });
            // QueryOnly monitoring has no heartbeat message and reports Online by polling with
            // queries alone.
            var queryOnly = ctx.GetApiMonitor(new ApiMonitoringConfigElement
            {
                HeartbeatMessage = "", PollingTimeMinutes = 1, MonitoringType = PacsMonitoringOptions.QueryOnly
            });
            full.OnPacsApiStatusChange += n => seen.Enqueue("full " + n.Status);
            queryOnly.OnPacsApiStatusChange += n => seen.Enqueue("query " + n.Status);

            _ = queryOnly.StartMonitoringAsync();
            _ = full.StartMonitoringAsync();
            // Both monitors share seen, and 15 is passed as WaitFor's limit, since a heartbeat
            // round trip takes longer than a plain query.
            await StandInFixture.WaitFor(() => seen.Count >= 2 ? seen : null, 15);
            full.StopMonitoring();
            queryOnly.StopMonitoring();

            // Sorting makes the check independent of which monitor reports first.
            Assert.Equal(new[] { "full Online", "query Online" }, seen.OrderBy(s => s));
            Assert.NotNull(await CCureSetup.Logged(_standIn, $"CCURE event LogMessage '{heartbeat}'"));
        }

        [Fact]
        public async Task X9_ApiMonitor_OfflineWhenServerIsNotThere()
        {
            // Binding to port 0 obtains a free loopback port; stopping the listener at once leaves
            // nothing listening there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // This context is built but never connected, so the monitor's first call is what
            // fails.
            var ctx = CCureSetup.Context($"http://127.0.0.1:{port}/");
            var monitor = ctx.GetApiMonitor(new ApiMonitoringConfigElement { HeartbeatMessage = "heartbeat", PollingTimeMinutes = 1, ResponseTimeoutSeconds = 5 });
            PacsApiStatusChangeNotification change = null;
            monitor.OnPacsApiStatusChange += n => change = n;

            _ = monitor.StartMonitoringAsync();
            await StandInFixture.WaitFor(() => change);
            monitor.StopMonitoring();

            Assert.Equal(PacsApiStatus.Offline, change.Status);
            // The connection failure is reported as exactly one offline detail, tagged with
            // ApiFailedAction.ApiMonitorCCure and carrying the exception that caused it.
            var detail = Assert.Single(change.OfflineDetails);
            Assert.Equal(ApiFailedAction.ApiMonitorCCure, detail.FailedAction);
            Assert.NotNull(detail.InnerException);
        }
    }
}
