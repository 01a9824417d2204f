/*
 * Covers connecting, querying, creating, changing and deleting C-CURE records, clearances, event
 * actions, door commands and historic events through CCureContext. CCureSetup builds every context
 * from a JSON configuration pointing at the StandInFixture base URL. Each test tags its names and
 * messages with a fresh eight-character value, because all tests share one server and its log.
 * Results are checked either by querying records back through the same context or by finding text
 * in the fixture log. Tests that change the current culture to dotted dates show that dates and
 * event actions still reach the server correctly under such a host culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.CCure;
using GardaVia.CCure.ObjectModel;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Configuration;
using GardaVia.PacsCmn.LinqProviders;
using StandIn;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>The C-CURE context as a calling service builds it from its JSON configuration.</summary>
    internal static class CCureSetup
    {
        /// <summary>
        /// baseUrl must end in "/", since both the query API path and the events path are appended
        /// to it directly. The same password is used for the query API and the events connection,
        /// so one argument sets both.
        /// </summary>
        public static CCureContext Context(string baseUrl, string password = "admin") =>
            new CCureContext(new PacsApiJsonConfig
            {
                PacsType = PacsTypes.SoftwareHouse,
                Server = baseUrl + "victorWebService/api/",
                Username = "admin",
                Password = password,
                ClientId = "GardaVia.Tests",
                EventsServer = baseUrl + "ccure/events",
                EventsUsername = "admin",
                EventsPassword = password,
            });

        public static CCureContext Connected(StandInFixture standIn)
        {
            var ctx = Context(standIn.BaseUrl);
            ctx.Connect();
            return ctx;
        }

        /// <summary>
        /// The first eight hex digits of a new GUID, enough to keep one test's names and log lines
        /// apart from another's.
        /// </summary>
        public static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Polls the fixture log for a line containing text, with 5 passed as WaitFor's limit. The
        /// result is null when no such line appears, which is why callers wrap it in
        /// Assert.NotNull.
        /// </summary>
        public static Task<string> Logged(StandInFixture standIn, string text) =>
            StandInFixture.WaitFor(() => standIn.Log.Lines.FirstOrDefault(l => l.Contains(text)), 5);

        /// <summary>A host culture whose dates read 01.02.2030.</summary>
        public static CultureInfo DottedDates()
        {
            // Cloning the invariant culture gives a writable copy; only the date separator
            // changes, so month and day order stay invariant.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.DateSeparator = ".";
            return culture;
        }
    }

    [Collection("StandIn")]
    public class CCureJobTests
    {
        private readonly StandInFixture _standIn;

        public CCureJobTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task X1_ConnectValidateDisconnect_FromConfigElement()
        {
            // Builds the context from the older PacsApiConfigElement form instead of the JSON one,
            // using only the query API settings.
            var ctx = new CCureContext(new PacsApiConfigElement
            {
                ApiServer = _standIn.BaseUrl + "victorWebService/api/", ApiUsername = "admin", ApiPassword = "admin", ClientId = "X1",
            });
            // ClientName set before connecting appears in the login log line, which is how the
            // check below finds this test's own login.
            ctx.ClientName = "X1 client " + CCureSetup.Tag();

            await ctx.ConnectAsync();
            Assert.NotNull(await CCureSetup.Logged(_standIn, $"CCURE login admin ({ctx.ClientName})"));
            await ctx.ValidateConnectionAsync();
            ctx.ValidateConnection();
            // Logout lines are counted before and after Disconnect, because other tests write to
            // the same log; the count must rise by exactly one.
            var before = _standIn.Log.Lines.Count(l => l.Contains("Authenticate/Logout"));
            ctx.Disconnect();
            Assert.Equal(before + 1, _standIn.Log.Lines.Count(l => l.Contains("Authenticate/Logout")));
        }

        [Fact]
        public async Task X2_QueriesPagingAndLazyProperties()
        {
            using var ctx = CCureSetup.Connected(_standIn);

            var door = ctx.ExecuteQuery<Door>(d => d.ObjectID == 1301).Single();
            // Readers, the panel and the other navigation members below are loaded from the server
            // when first read, not by the door query itself.
            Assert.Equal(new[] { "Lobby In Reader", "Lobby Out Reader" }, door.Readers.Cast<Reader>().Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("iSTAR Lobby", ((Controller)door.GetPanel()).Name);
            Assert.Single(ctx.ExecuteQuery<Door>(d => d.ObjectID == 1302).Single().Readers);

            // A local variable is used in the predicate so the query translates a captured value,
            // not only a constant.
            long card = 10001;
            Assert.Equal(100, ctx.ExecuteQuery<Credential>(c => c.BadgeID == card).Single().FacilityCode64);
            var sam = ctx.ExecuteQuery<Personnel>(p => p.ObjectID == 1801).Single();
            Assert.Equal(new long?[] { 10001 }, sam.Badges.Select(b => b.BadgeID));
            Assert.Contains("1401", sam.AccessAssignments.Select(a => a.AccessLevelId));
            Assert.Equal("1402", ctx.ExecuteQuery<IAccessLevel>(a => a.Name == "Lobby Only").Single().Id);

            // A raw FilterString goes to the server unchanged; the paged call with arguments 2 and
            // 2 returns the same single reader.
            Assert.Equal(new[] { "Data Center In Reader" }, ctx.GetInstances<Reader>(new CCureQueryOptions { FilterString = "ControllerID = 1002" }).Select(r => r.Name));
            Assert.Equal(new[] { "Data Center In Reader" }, (await ctx.GetInstancesAsync<Reader>(2, 2)).Select(r => r.Name));
            Assert.Equal(2, (await ctx.ExecuteQuery<Reader>(r => r.ControllerID == 1001).ToListAsync()).Count);
            // With FieldsToLoad limited to ObjectID, every other field is left unset, so LastName
            // reads null.
            var slim = ctx.ExecuteQuery<Personnel>(p => p.ObjectID == 1801, new CCureQueryOptions { FieldsToLoad = new List<string> { "ObjectID" } }).Single();
            Assert.Equal((1801, (string)null), (slim.ObjectID, slim.LastName));
        }

        [Fact]
        public async Task X3_AddModifyCredentialPhotoDelete()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var last = "Lee-" + CCureSetup.Tag();

            // Only the field names listed after the object are sent, so PartitionID is stored only
            // because it is named there.
            int id = ctx.AddCcureInstance(new Personnel { FirstName = "Ann", LastName = last, PartitionID = 1 }, "FirstName", "LastName", "PartitionID");
            Assert.True(id > 0);
            // The lowercase "firstname" key still updates FirstName, and Badge is set as a
            // user-defined field in the same call.
            Assert.True(ctx.ModifyCcureInstance<Personnel>(id, new List<KeyValuePair<string, string>> { new("firstname", "Anna"), new("Badge", "B-7") }));
            var person = ctx.ExecuteQuery<Personnel>(p => p.ObjectID == id).Single();
            Assert.Equal(("Anna", last), (person.FirstName, person.LastName));
            Assert.Equal("B-7", person.GetPropertyValue<string>("Badge"));
            // An unset value reads as null, an int sets a long, and null clears a user field.
            Assert.Null(person.GetPropertyValue<string>("Date1"));
            person.SetUserDefinedProperty("Int1", 5);
            person.SetUserDefinedProperty("Badge", null);
            Assert.Equal(((long?)5, (string)null), (person.Int1, person.GetPropertyValue<string>("Badge")));

            long cardNo = 700000 + id;
            // The credential is linked to this person; the four names list the credential fields
            // that are sent.
            Assert.True(person.AssignCredential(new Credential { BadgeID = cardNo, Active = true, ActivateDate = DateTime.Now.AddDays(-1), DeactivateDate = DateTime.Now.AddYears(1) },
                "BadgeID", "Active", "ActivateDate", "DeactivateDate"));
            var cred = ctx.ExecuteQuery<Credential>(c => c.PersonnelID == id).Single();
            Assert.Equal((cardNo, true), (cred.BadgeID.Value, cred.IsActive));

            // The first photo is added while the person has no portrait; after PrimaryPortrait is
            // set, the second call passes true.
            Assert.True(await person.AssignPhotoAsync(Convert.ToBase64String(new byte[] { 1, 2, 3 }), false));
            person.PrimaryPortrait = "present";
            Assert.True(await person.AssignPhotoAsync(Convert.ToBase64String(new byte[] { 4, 5 }), true));
            // The primary portrait must hold the second photo: bytes 4 and 5 in Base64 are "BAU=".
            Assert.Equal("BAU=", ctx.ExecuteQuery<Image>(i => i.ParentID == id && i.ImageType == 1 && i.Primary == true).Single().FullImage);
            Assert.True(await ctx.AddCardholderPhotoAsync(new AddPersonnelImageRequest { PersonnelID = id, Name = "badge photo " + last, Base64Image = "AAA=" }));
            Assert.Single(ctx.ExecuteQuery<Image>(i => i.Name == "badge photo " + last));

            // Deleting the person also removes the credential assigned to them, as the last check
            // shows.
            ctx.DeleteInstance(person);
            Assert.Empty(ctx.ExecuteQuery<Personnel>(p => p.ObjectID == id));
            Assert.Empty(ctx.ExecuteQuery<Credential>(c => c.PersonnelID == id));
        }

        [Fact]
        public async Task X4_AssignAndRemoveClearances()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            int id = ctx.AddCcureInstance(new Personnel { FirstName = "Cy", LastName = "Clear-" + CCureSetup.Tag() }, "FirstName", "LastName");
            var person = ctx.ExecuteQuery<Personnel>(p => p.ObjectID == id).Single();
            person.AssignCredential(new Credential { BadgeID = 800000 + id }, "BadgeID");
            var start = new DateTime(2030, 1, 2, 3, 4, 5);
            // Re-queries the person's clearance pairs each time, so every check sees the server's
            // current state.
            List<PersonnelClearance> Pairs() => ctx.ExecuteQuery<PersonnelClearance>(pc => pc.PersonnelID == id).ToList();

            var culture = CultureInfo.CurrentCulture;
            // The assignment is made under a host culture with dotted dates; the exact start and
            // end read back below show the dates still reached the server unchanged.
            CultureInfo.CurrentCulture = CCureSetup.DottedDates();
            Assert.True(person.AssignAccess(new PersonnelClearance { ClearanceID = 1402, StartDateTime = start, EndDateTime = start.AddDays(10) }));
            CultureInfo.CurrentCulture = culture;
            var pair = Pairs().Single();
            Assert.Equal((1402L, (DateTime?)start, (DateTime?)start.AddDays(10)), (pair.ClearanceID, pair.StartDateTime, pair.EndDateTime));
            // Removal by clearance id 1402, not by the id of the pair record.
            Assert.True(await person.RemoveAccessAsync(1402));
            Assert.Empty(Pairs());

            // Through the credential, with no cardholder id given (0): the credential's own person is meant.
            var credential = ctx.ExecuteQuery<Credential>(c => c.PersonnelID == id).Single();
            // The PersonnelClearance gives no PersonnelID, so it stays 0 and the credential's own
            // person receives the clearance.
            credential.AssignAccess(new PersonnelClearance { ClearanceID = 1401 });
            Assert.Equal(new[] { "1401" }, credential.AccessAssignments.Select(a => a.AccessLevelId));
            credential.RemoveAccess(new PersonnelClearance { ClearanceID = 1401 });
            Assert.Empty(Pairs());

            Assert.True(await ctx.AssignAccessAsync(new AssignAccessRequest { PersonnelId = id, ClearanceId = 1402 }));
            // The request form removes by the ObjectID of the pair record, read back just before,
            // not by clearance id.
            Assert.True(await ctx.RemoveAccessAsync(new UnassignAccessRequest { PersonnelId = id, AssignmentId = Pairs().Single().ObjectID }));
            Assert.Empty(Pairs());
            ctx.DeleteInstance(person);
            // After the person is deleted, a credential built with only their id finds no
            // assignments left.
            Assert.Empty(new Credential { PersonnelID = id }.AccessAssignments);
        }

        [Fact]
        public async Task X5_JournalMessageEventActionsAndDoorCommands()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var tag = CCureSetup.Tag();

            // An empty first argument still sends a journal message; the log shows it as a
            // LogMessage with the given text.
            ctx.SendEvent("", "journal " + tag);
            Assert.NotNull(await CCureSetup.Logged(_standIn, $"CCURE event LogMessage 'journal {tag}'"));

            var args = new EventActionArgs { EventObjectId = "1601", SourceName = tag, StartTime = DateTime.Now, EndTime = DateTime.Now.AddMinutes(5), Instructions = "check" };
            var culture = CultureInfo.CurrentCulture;
            // PulseEvent runs under dotted dates to show that the start and end times in args
            // still reach the server correctly.
            CultureInfo.CurrentCulture = CCureSetup.DottedDates();
            Assert.True(await ctx.PulseEventAsync(args));
            CultureInfo.CurrentCulture = culture;
            Assert.True(await ctx.ActivateEventAsync(args));
            Assert.True(await ctx.DeactivateEventAsync(args));
            Assert.True(await ctx.LatchEventAsync(args));
            Assert.True(await ctx.UnLatchEventAsync(args));
            // The log writes the name "UnlatchEvent" for UnLatchEventAsync.
            foreach (var action in new[] { "PulseEvent", "ActivateEvent", "DeactivateEvent", "LatchEvent", "UnlatchEvent" })
                Assert.NotNull(await CCureSetup.Logged(_standIn, $"ManualActionActivity '{action} on Stand-in Alarm Event from {tag}'"));

            var door = ctx.ExecuteQuery<Door>(d => d.ObjectID == 1302).Single();
            // The count is taken before OpenDoor, because earlier tests may already have unlocked
            // this door.
            var opened = _standIn.Log.Lines.Count(l => l.Contains("'MomentaryUnLockDoor on Data Center Door"));
            door.OpenDoor();
            Assert.Equal(opened + 1, _standIn.Log.Lines.Count(l => l.Contains("'MomentaryUnLockDoor on Data Center Door")));
            // A door of another class type is unlocked as that type.
            long sideId = ctx.AddCcureInstance(new Door { Name = "Side Door " + tag }, "Name");
            var side = ctx.ExecuteQuery<Door>(d => d.ObjectID == sideId).Single();
            side.OpenDoor();
            Assert.NotNull(await CCureSetup.Logged(_standIn, $"'MomentaryUnLockDoor on Side Door {tag}"));
            ctx.DeleteInstance(side);
            // The change is read back as ModeStatus: Unlocked stays Unlocked, and CardOnly reads
            // back as Locked.
            door.SetReaderMode(DoorAccessModes.Unlocked);
            Assert.Equal(CCureReaderModes.Unlocked, ctx.ExecuteQuery<Door>(d => d.ObjectID == 1302).Single().ModeStatus);
            await door.SetReaderModeAsync(DoorAccessModes.CardOnly);
            Assert.Equal(CCureReaderModes.Locked, ctx.ExecuteQuery<Door>(d => d.ObjectID == 1302).Single().ModeStatus);
        }

        [Fact]
        public async Task X6_X7_HistoricEventsAndAttachedLogMessage()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var tag = CCureSetup.Tag();
            // The window starts a second before the first swipe and ends two seconds after the
            // last message, so every event made here falls inside it.
            var from = DateTime.UtcNow.AddSeconds(-1);
            CCureApi.Current.Swipe(10001, 1301, "OutDirection");
            // An unknown card, and a card whose holder is deleted before the events are read.
            int gone = ctx.AddCcureInstance(new Personnel { FirstName = "Gus", LastName = "Gone-" + tag }, "FirstName", "LastName");
            var goner = ctx.ExecuteQuery<Personnel>(p => p.ObjectID == gone).Single();
            goner.AssignCredential(new Credential { BadgeID = 900000 + gone }, "BadgeID");
            CCureApi.Current.Swipe(900000 + gone, 1301);
            CCureApi.Current.Swipe(987654321, 1302);
            ctx.DeleteInstance(goner);
            ctx.SendEvent("", "historic " + tag);
            ctx.AttachEventLogMessage(new PersistEventLogMessage { appName = "tests", eventID = 1601, eventName = "Stand-in Alarm Event", logMessage = "note " + tag });
            var to = DateTime.UtcNow.AddSeconds(2);

            var swipe = ctx.GetHistoricAccessEvents(from, to).Single(e => e.BadgeId == "10001" && e.DoorGuid == "c0c0e000-0000-4000-8000-000000001301");
            Assert.True(swipe.AccessGranted);
            Assert.Equal(AccessDirection.OutDirection, swipe.Direction);
            // The panel id is the controller's device id, not the door's, and it is used below as
            // a filter.
            Assert.Equal("c0c0e000-0000-4000-8000-000000001001", swipe.PanelId);
            Assert.Contains(ctx.GetHistoricAccessEvents(from, to, swipe.PanelId), e => e.GUID == swipe.GUID);
            // Filtering by the other controller's id must leave this swipe out.
            Assert.DoesNotContain(ctx.GetHistoricAccessEvents(from, to, "c0c0e000-0000-4000-8000-000000001002"), e => e.GUID == swipe.GUID);
            var noHolder = ctx.GetHistoricAccessEvents(from, to).Where(e => e.BadgeId == "-1" || e.BadgeId == (900000 + gone).ToString());
            // Both the unknown card and the card of the deleted person come back with a null
            // cardholder id.
            Assert.Equal(new string[] { null, null }, noHolder.Select(e => e.CardholderInternalId));

            var journal = await ctx.GetHistoricEventsAsync(from, to);
            Assert.Contains(journal, e => e.MessageType.EndsWith(".LogMessage") && e.MessageText == "historic " + tag);
            Assert.Contains(journal, e => e.MessageType.EndsWith(".EventAssessMessage") && e.MessageText == "note " + tag);
            // Card swipes come only through GetHistoricAccessEvents, never through the historic
            // journal query.
            Assert.DoesNotContain(journal, e => e.MessageType.EndsWith("CardAdmitted"));

            // PageNumber counts from 1, so page 2 with PageSize 1 is the second entry, in the same
            // order as the unpaged result.
            var page = await ctx.GetHistoricEventsAsync(new HistoricEventRequest { FromDate = from, ToDate = to, PageSize = 1, PageNumber = 2 });
            Assert.Equal(journal[1].GUID, page.Single().GUID);
        }
    }
}
