/*
 * Drives the OpenAccess event paths end to end against the server of the shared StandInFixture.
 * Each test builds a connected OAContext through Connected and hooks a handler that pushes into a
 * ConcurrentQueue. It then starts a listener, sends events through the same context and polls the
 * queue with Got until a match appears or StandInFixture.WaitFor gives up. Event queries, the
 * context-wide reader mode, device status and generic listeners, and the API monitor are all
 * checked this way, together with what is read back from subscriptions or the fixture's log lines.
 * The Collection attribute makes every test share one fixture, so each test uses its own event
 * sources and texts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GardaVia.Configuration;
using GardaVia.LnlOpenAccess;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Configuration;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>
    /// The OpenAccess event jobs (O7 events over the event bridge, O8 API monitor) as a calling service runs them:
    /// an OAContext connected to the stand-in, a listener started, events sent in, the handler checked.
    /// </summary>
    [Collection("StandIn")]
    public class OpenAccessEventJobTests
    {
        /// <summary>
        /// One fixture instance is handed by xUnit to every class in the StandIn collection; it
        /// gives the server's BaseUrl and its log lines.
        /// </summary>
        private readonly StandInFixture _standIn;

        public OpenAccessEventJobTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// Base address of the OpenAccess API; the fixture's control endpoints such as
        /// standin/drop_event_connections are also posted under it.
        /// </summary>
        private string Api => _standIn.BaseUrl + "api/access/onguard/openaccess/";

        // The last OAContext made is the one SendEvent and entity methods (reader.SetMode, ...) call through.
        private OAContext Connected(string api = null)
        {
            // With no api given, the context points at the fixture and is connected. With an api
            // given it is left unconnected, which the offline monitor test uses to aim at a port
            // where nothing listens.
            var context = new OAContext(new PacsApiJsonConfig
            {
                Server = api ?? Api, Username = "admin", Password = "admin", ClientId = "OPEN_ACCESS_NON_PRODUCTION",
                DefaultPolicyConfig = new() { RetryCount = 0 },   // a server that is not there fails at once
            });
            if (api == null)
            {
                context.Connect();
            }
            return context;
        }

        /// <summary>
        /// FirstOrDefault yields null until some queued item satisfies match, and the tests hand
        /// WaitFor null for not yet and a value for done. The queue is only read, so earlier items
        /// stay in it for later Got calls and count checks.
        /// </summary>
        private static Task<T> Got<T>(ConcurrentQueue<T> got, Func<T, bool> match) where T : class =>
            StandInFixture.WaitFor(() => got.FirstOrDefault(match));

        [Fact]
        public async Task O7_Hardware_event_query_gets_matching_events_and_deletes_its_non_durable_subscription()
        {
            var context = Connected();
            var got = new ConcurrentQueue<OaHardwareEvent>();
            // The filter is in subscription syntax, so only events whose event_source_name is
            // EvtHw should reach the handler.
            var query = new OaEventQuery<OaHardwareEvent>(context, "event_source_name eq 'EvtHw'");
            query.OnBusinessEventReceived += e => got.Enqueue(e);
            // Awaited before any event is sent, so the subscription is in place when the events
            // are raised.
            await query.StartListeningAsync();

            // EvtOther goes first: if the filter let it through, it would already be queued when
            // the wanted event arrives, and the DoesNotContain check below would fail.
            context.SendEvent("EvtOther", "unwanted");
            context.SendEvent("EvtHw", "wanted");

            var ev = await Got(got, e => e.associated_text == "wanted");
            Assert.Equal("Generic Event", ev.Description);
            Assert.Equal("wanted", ev.EventText);
            // Duration drops the sign, so a time stamp slightly ahead of or behind the local clock
            // both pass within one minute.
            Assert.True((DateTime.UtcNow - ev.UtcTime).Duration() < TimeSpan.FromMinutes(1));
            Assert.DoesNotContain(got, e => e.event_source_name != "EvtHw");
            await query.StopListeningAsync();
            // Without isDurable, the stop alone is expected to remove the subscription, unlike the
            // durable test that follows.
            Assert.DoesNotContain(await context.GetSubscriptions(), s => s.id == query.SubscriptionId);
        }

        [Fact]
        public async Task O7_Software_event_query_gets_cardholder_changes_and_keeps_its_durable_subscription()
        {
            var context = Connected();
            var got = new ConcurrentQueue<SoftwareEvent<Lnl_Cardholder>>();
            // With an empty filter, the SoftwareEvent<Lnl_Cardholder> type is what keeps the badge
            // add out, as the count check at the end shows.
            var query = new OaEventQuery<SoftwareEvent<Lnl_Cardholder>>(context, "", isDurable: true);
            query.OnBusinessEventReceived += e => got.Enqueue(e);
            await query.StartListeningAsync();

            var cardholder = new Lnl_Cardholder { FirstName = "Sam", LastName = "Soft" };
            // AddInstance writes the new ID back onto cardholder, and the badge and the Add event
            // check both use it.
            context.AddInstance(cardholder);
            context.AddInstance(new Lnl_Badge { PERSONID = cardholder.ID.Value, STATUS = new OpenAccessValueMappedProperty { ID = 1 }, TYPE = new OpenAccessValueMappedProperty { ID = 1 } });
            cardholder.CITY = "Ennis";
            // The add set no city, so the Modify event's PreviousInstance still has CITY null
            // while TargetInstance has Ennis.
            context.ModifyInstance(cardholder);

            var added = await Got(got, e => e.EventType == SoftwareEventType.Add);
            Assert.Equal(cardholder.ID.ToString(), added.AffectedObjectId);
            Assert.Equal("Sam", added.TargetInstance.FirstName);
            Assert.Null(added.PreviousInstance);
            var modified = await Got(got, e => e.EventType == SoftwareEventType.Modify);
            Assert.Equal("Ennis", modified.TargetInstance.CITY);
            Assert.Null(modified.PreviousInstance.CITY);
            Assert.Equal(2, got.Count);   // the badge add is no cardholder event

            await query.StopListeningAsync();
            // A durable subscription outlives StopListeningAsync, so it is deleted by id here or
            // it would stay on the server for later tests.
            Assert.Contains(await context.GetSubscriptions(), s => s.id == query.SubscriptionId);
            await context.DeleteSubscription(query.SubscriptionId.Value);
            Assert.DoesNotContain(await context.GetSubscriptions(), s => s.id == query.SubscriptionId);
        }

        [Fact]
        public async Task O7_Event_query_with_auto_reconnect_gets_events_after_the_connection_drops()
        {
            var context = Connected();
            var got = new ConcurrentQueue<OaHardwareEvent>();
            var query = new OaEventQuery<OaHardwareEvent>(context, "event_source_name eq 'EvtRecon'", isDurable: true);
            query.OnBusinessEventReceived += e => got.Enqueue(e);
            await query.StartListeningAsync();
            // No restart call follows the drop below, so the query must reconnect by itself.
            Assert.True(query.AutoReconnect);

            // Counts reconnect lines in the fixture log; taking the count before the drop means
            // only a reconnect after it satisfies the wait.
            Func<int> reconnects = () => _standIn.Log.Lines.Count(l => l.StartsWith("SignalR2 Outbound reconnect"));
            var before = reconnects();
            // Fixture endpoint that closes the event connections from the server side.
            await new HttpClient().PostAsync(Api + "standin/drop_event_connections", new StringContent("{}"));
            Assert.NotNull(await StandInFixture.WaitFor(() => reconnects() > before ? "reconnected" : null));
            // Sent only once a reconnect is logged, so the event can only arrive over the new
            // connection.
            context.SendEvent("EvtRecon", "after drop");

            Assert.NotNull(await Got(got, e => e.associated_text == "after drop"));
            await query.StopListeningAsync();
            await context.DeleteSubscription(query.SubscriptionId.Value);
        }

        [Fact]
        public async Task O7_Event_query_start_times_out_on_a_slow_subscription_and_can_start_again()
        {
            var context = Connected();
            var query = new OaEventQuery<OaHardwareEvent>(context, "event_source_name eq 'EvtSlow'");
            var lost = 0;
            // Interlocked because the handler can run on a listener thread while the test reads
            // lost.
            query.OnConnectionLost += () => Interlocked.Increment(ref lost);
            // Sets a delay in seconds on the server's ModifySubscription step of the event bridge;
            // 0 clears it.
            Task Delay(int seconds) => new HttpClient().PostAsync(Api + "standin/event_bridge_delay", new StringContent($"{{\"method\":\"ModifySubscription\",\"seconds\":{seconds}}}"));
            await Delay(20);
            try
            {
                // With the 20 second delay in place, the start gives up before the subscription
                // answers and throws TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => query.StartListeningAsync());
            }
            finally
            {
                // Cleared in finally, so a failed assertion does not leave later tests facing a
                // slow server.
                await Delay(0);
            }

            // Started again after the lost connection: a later loss is reported too.
            Assert.NotNull(await StandInFixture.WaitFor(() => lost == 1 ? "lost" : null));
            // The timed-out start counted as one connection loss. A second start must still work,
            // and its stop must raise the loss again, bringing lost to 2.
            await query.StartListeningAsync();
            await query.StopListeningAsync();
            Assert.NotNull(await StandInFixture.WaitFor(() => lost == 2 ? "lost" : null));
        }

        [Fact]
        public async Task O7_Event_query_stopped_and_started_again_or_disposed_without_a_stop()
        {
            var context = Connected();
            var lost = 0;
            var again = new OaEventQuery<OaHardwareEvent>(context, "event_source_name eq 'EvtAgain'", isDurable: true);
            again.OnConnectionLost += () => Interlocked.Increment(ref lost);
            // Each stop raises OnConnectionLost, which is what lost counts.
            await again.StartListeningAsync();
            await again.StopListeningAsync();
            Assert.NotNull(await StandInFixture.WaitFor(() => lost == 1 ? "lost" : null));
            await again.StartListeningAsync();

            // Disposed without a stop: the listener does not connect again.
            var disposed = new OaEventQuery<OaHardwareEvent>(context, "event_source_name eq 'EvtDisposed'", isDurable: true);
            await disposed.StartListeningAsync();
            // Disposed while still listening, with no StopListeningAsync first.
            disposed.Dispose();
            // Fixed point 18 seconds after the dispose, waited out at the end, so ConnectionStatus
            // is read well after the dispose.
            var end = DateTime.UtcNow.AddSeconds(18);

            // Started again: its heartbeat runs again, and a later loss is reported.
            Func<bool> beat = () => _standIn.Log.Lines.Any(l => l.Contains("invoke ConnectionHeartbeat") && l.Contains($"\"id\":{again.SubscriptionId},"));
            // A longer wait is passed here, as in the monitor tests, because a heartbeat takes
            // longer to appear than an event.
            Assert.NotNull(await StandInFixture.WaitFor(() => beat() ? "beat" : null, 20));
            await again.StopListeningAsync();
            Assert.NotNull(await StandInFixture.WaitFor(() => lost == 2 ? "lost" : null));

            await Task.Delay(end - DateTime.UtcNow);
            // A null ConnectionStatus shows the disposed listener is not connected.
            Assert.Null(disposed.ConnectionStatus);
            // Both queries were durable, so both subscriptions are deleted by id.
            await context.DeleteSubscription(again.SubscriptionId.Value);
            await context.DeleteSubscription(disposed.SubscriptionId.Value);
        }

        [Fact]
        public async Task O7_GetEventQuery_hands_access_events_to_HardwareEventReceived()
        {
            var context = Connected();
            var got = new ConcurrentQueue<IAccessEvent>();
            // GetEventQuery returns a query over IAccessEvent; its handlers attach to
            // HardwareEventReceived and it starts with StartListenAsync, not the OaEventQuery
            // calls above.
            var query = context.GetEventQuery<IAccessEvent>("event_source_name eq 'EvtDoor'");
            query.HardwareEventReceived += e => got.Enqueue(e);
            await query.StartListenAsync(null);

            // One event from another source and one without a BadgeID must both be dropped, so
            // only the granted event may reach the queue.
            await context.SendEventAsyncWithParams(new Lnl_IncomingEvent { EventSource = "EvtElsewhere", Description = "other source", IsGrant = true, BadgeID = 1001, EventDevice = "Front Door" });
            await context.SendEventAsyncWithParams(new Lnl_IncomingEvent { EventSource = "EvtDoor", Description = "no badge", IsGrant = true, EventDevice = "Front Door" });
            await context.SendEventAsyncWithParams(new Lnl_IncomingEvent { EventSource = "EvtDoor", Description = "granted", IsGrant = true, BadgeID = 1001, EventDevice = "Front Door" });

            var ev = await Got(got, e => true);
            Assert.IsType<Lnl_AccessEvent>(ev);
            Assert.Equal("Access Granted", ev.Description);
            Assert.Equal("1", ev.PanelId);
            Assert.Equal("1", ev.DeviceId);
            // A short pause lets a late second event land before Single is checked; the same pause
            // precedes each Single check below.
            await Task.Delay(300);
            Assert.Single(got);
            query.StopListen();
        }

        [Fact]
        public async Task O7_Reader_mode_change_listener_reports_the_new_mode_of_a_monitored_reader()
        {
            var context = Connected();
            var got = new ConcurrentQueue<ReaderModeChangeEvent>();
            context.OnReaderModeChange += e => got.Enqueue(e);
            // Lobby is panel 1 reader 2 and gate is panel 2 reader 1; only lobby is handed to the
            // listener.
            var lobby = context.ExecuteQuery<Lnl_Reader>(r => r.PanelID == "1" && r.ReaderID == "2").First();
            var gate = context.ExecuteQuery<Lnl_Reader>(r => r.PanelID == "2" && r.ReaderID == "1").First();
            context.StartReaderModeChangeListener(new List<IReader> { lobby });

            // A mode change on the unmonitored gate and an OpenDoor on lobby, which changes no
            // mode, must both be ignored.
            gate.SetMode(ReaderAccessMode.Unlocked);
            lobby.OpenDoor();
            lobby.SetMode(ReaderAccessMode.Locked);

            var change = await Got(got, e => true);
            Assert.Equal(DoorAccessModes.Locked, change.ReaderMode);
            // Compared as a tuple so a reader with the right panel but the wrong reader id fails.
            Assert.Equal(("1", "2"), (change.Reader.PanelID, change.Reader.ReaderID));
            await Task.Delay(300);
            Assert.Single(got);
            context.StopReaderModeChangeListener();
        }

        [Fact]
        public async Task O7_Device_status_listener_reports_a_panel_going_offline()
        {
            var context = Connected();
            var got = new ConcurrentQueue<DeviceStatusChangeEvent>();
            context.OnDeviceStatusChange += e => got.Enqueue(e);
            context.StartDeviceStatusChangeListener();

            // The OpenDoor comes first as hardware activity that must not count as a status
            // change.
            context.ExecuteQuery<Lnl_Reader>(r => r.PanelID == "1" && r.ReaderID == "1").First().OpenDoor();
            // Updating panel 3's hardware status is what produces the change; the test expects it
            // to report Offline under the name Old Annex Panel.
            context.ExecuteQuery<Lnl_Panel>(p => p.ID == 3).First().UpdateHardwareStatus();

            var change = await Got(got, e => true);
            Assert.Equal(DeviceStatus.Offline, change.NewStatus);
            Assert.Equal("Old Annex Panel", change.Device.Name);
            await Task.Delay(300);
            Assert.Single(got);
        }

        [Fact]
        public async Task O7_Generic_event_listener_raises_only_the_listed_texts()
        {
            var context = Connected();
            var got = new ConcurrentQueue<IEvent>();
            context.OnGenericEvent += e => got.Enqueue(e);
            // Only events whose text is in this list reach OnGenericEvent, so the other text sent
            // first is dropped.
            context.StartGenericEventListener(new List<string> { "evt listed text" });

            context.SendEvent("EvtGeneric", "evt other text");
            context.SendEvent("EvtGeneric", "evt listed text");

            Assert.Equal("evt listed text", (await Got(got, e => true)).EventText);
            await Task.Delay(300);
            Assert.Single(got);
            context.StopGenericEventListener();
        }

        /// <summary>
        /// Hardware event monitoring on source EvtMonitor with the given heartbeat text, a five
        /// second answer timeout and no restart after a failure, so the offline test sees one
        /// failure.
        /// </summary>
        private static ApiMonitoringConfigElement MonitorConfig() => new ApiMonitoringConfigElement
        {
            PollingTimeMinutes = 1,
            MonitoringType = PacsMonitoringOptions.HardwareEvents,
            PacsAlarmSource = "EvtMonitor",
            HeartbeatMessage = "evt heartbeat",
            ResponseTimeoutSeconds = 5,
            AutoRestartOnFailure = false,
        };

        [Fact]
        public async Task O8_Api_monitor_goes_online_when_its_heartbeat_comes_back()
        {
            var monitor = Connected().GetApiMonitor(MonitorConfig());
            var got = new ConcurrentQueue<PacsApiStatusChangeNotification>();
            monitor.OnPacsApiStatusChange += n => got.Enqueue(n);
            // Not awaited: the discarded task keeps monitoring until StopMonitoring while the test
            // waits on the queue.
            _ = monitor.StartMonitoringAsync();

            // Only the first notification is checked; a longer wait is given because the heartbeat
            // has to travel through the server.
            var status = await StandInFixture.WaitFor(() => got.FirstOrDefault(), 20);
            monitor.StopMonitoring();
            Assert.Equal(PacsApiStatus.Online, status.Status);
        }

        [Fact]
        public async Task O8_Api_monitor_goes_offline_naming_the_connection_when_the_server_is_not_there()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener straight away leaves that
            // port closed, so the monitor's connection is refused.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Passing an api leaves the context unconnected, and RetryCount 0 from Connected makes
            // the first failure final.
            var monitor = Connected($"http://127.0.0.1:{port}/api/access/onguard/openaccess/").GetApiMonitor(MonitorConfig());
            var got = new ConcurrentQueue<PacsApiStatusChangeNotification>();
            monitor.OnPacsApiStatusChange += n => got.Enqueue(n);
            _ = monitor.StartMonitoringAsync();

            var status = await StandInFixture.WaitFor(() => got.FirstOrDefault(), 20);
            monitor.StopMonitoring();
            Assert.Equal(PacsApiStatus.Offline, status.Status);
            Assert.Equal(1, status.FailureCount);
            // Exactly one offline detail is expected, naming the API connection as what failed.
            Assert.Equal(ApiFailedAction.ApiConnection, Assert.Single(status.OfflineDetails).FailedAction);
        }

        // Rules the jobs rest on.

        [Fact]
        public void Event_filters_are_written_in_the_subscription_syntax()
        {
            // An apostrophe in the value checks quote doubling: O'Brien has to come out as
            // 'O''Brien'.
            var source = "O'Brien";
            // Mixes ==, !=, &&, || and ! with a captured local, so the translator has to read the
            // closure's value and keep the parentheses around the or and the not.
            Expression<Func<OaHardwareEvent, bool>> filter = e => e.event_type == 4 && (e.event_subtype == 76 || e.event_subtype == 77)
                && e.event_source_name == source && !(e.alarm_name != "Generic Event");

            // == becomes eq, != ne, && and, || or, ! not; strings are single-quoted and numbers
            // bare.
            Assert.Equal("event_type eq 4 and (event_subtype eq 76 or event_subtype eq 77) and event_source_name eq 'O''Brien' and not (alarm_name ne 'Generic Event')",
                new EventQueryTranslator<OaHardwareEvent>(filter).Translate());
        }

        [Theory]
        [InlineData(201, DoorAccessModes.CardAndPin)]
        [InlineData(76, DoorAccessModes.Unknown)]
        public void Reader_mode_event_subtypes_give_the_reader_mode(int subtype, DoorAccessModes mode)
        {
            // Subtype 201 gives CardAndPin and 76 gives Unknown.
            Assert.Equal(mode, EventIdToReaderMode.GetReaderMode(subtype));
        }
    }
}
