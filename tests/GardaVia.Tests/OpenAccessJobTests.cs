/*
 * Runs each OpenAccess job as a calling service would, against the server of the shared
 * StandInFixture. Config builds the PacsApiJsonConfig and Connected makes and connects an
 * OAContext from it. Each test then makes the calls of one job and checks the results, either back
 * through the API or in lines the server writes to the fixture log. Entity methods call through
 * the last context made, so each test connects its own context before touching entities. Tests add
 * their own cardholders and badges and mostly delete them at the end, because all of them share
 * one server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.LnlOpenAccess;
using GardaVia.LnlOpenAccess.CardholderQuery;
using GardaVia.LnlOpenAccess.Exceptions;
using GardaVia.LnlOpenAccess.CardholderQuery.Models;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Configuration;
using GardaVia.PacsCmn.Exceptions;
using GardaVia.PacsCmn.LinqProviders;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>
    /// The OpenAccess jobs, each as a calling service runs it: an OAContext configured from a
    /// PacsApiJsonConfig, connected to the stand-in, then the calls of the job.
    /// </summary>
    [Collection("StandIn")]
    public class OpenAccessJobTests
    {
        /// <summary>
        /// Shared server fixture, giving BaseUrl and the Log that the checks read.
        /// </summary>
        private readonly StandInFixture _standIn;

        public OpenAccessJobTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// Internal so other test classes build the same config; the password is a parameter so a
        /// different one can be passed.
        /// </summary>
        internal static PacsApiJsonConfig Config(StandInFixture standIn, string password = "admin") => new PacsApiJsonConfig
        {
            Server = standIn.BaseUrl + "api/access/onguard/openaccess/",
            Username = "admin",
            Password = password,
            ClientId = "OPEN_ACCESS_NON_PRODUCTION",
        };

        // The last OAContext made is the one entity methods (badge.AssignAccess, reader.SetMode, ...) call through.
        internal static OAContext Connected(StandInFixture standIn)
        {
            // Connect runs before returning, so callers get a context already logged on.
            var context = new OAContext(Config(standIn));
            context.Connect();
            return context;
        }

        /// <summary>
        /// True when any server log line contains text; used where only part of a logged line is
        /// fixed.
        /// </summary>
        private bool Logged(string text) => _standIn.Log.Lines.Any(l => l.Contains(text));

        [Fact]
        public async Task O1_Connect_reads_schemas_version_policy_licence_and_disconnects()
        {
            var context = Connected(_standIn);

            // OaClassProperties is static and reached without a context, filled from the server's
            // schemas. The badge TYPE dropdown lists its names in this order.
            Assert.Equal(new[] { "Employee", "Contractor", "Visitor" }, OAContext.OaClassProperties["Lnl_Badge"].First(p => p.PropertyName == "TYPE").PossibleValues.Values);
            Assert.Contains(OAContext.OaClassProperties["Lnl_Cardholder"], p => p.PropertyName == "LastName");
            Assert.Equal("8.0.0", (await context.GetVersion()).product_version);
            Assert.True(await context.IsPasswordExpirationPolicyEnabledAsync());
            // After the policy read, the expiration time must lie in the future.
            Assert.True(context.PasswordExpirationTime > DateTime.Now);
            Assert.Equal("GVIA", (await context.GetLicenseData("1")).IntegrationCode);
            // An unknown feature id is refused with a PacsException rather than an empty answer.
            await Assert.ThrowsAsync<PacsException>(() => context.GetLicenseData("no-such-feature"));
            await context.KeepAlive();

            // Disconnect logs off, which the server records as the line checked next.
            context.Disconnect();
            Assert.Contains("OA logged off", _standIn.Log.Lines);
        }

        [Fact]
        public async Task O2_Linq_queries_and_instance_lists()
        {
            var context = Connected(_standIn);

            // ID < 4 keeps the cardholders with ID below 4. Sorted descending by last name, Cooper
            // comes first, and its DEPT dropdown is read back with its Name.
            var lastFirst = context.ExecuteQuery<Lnl_Cardholder>(c => c.ID < 4).OrderByDescending(c => c.LastName).First();
            Assert.Equal("Cooper", lastFirst.LastName);
            Assert.Equal("Engineering", lastFirst.DEPT.Name);
            // Chained sort keys: Cooper must still come first once ALLOWEDVISITORS is applied and
            // last name breaks ties descending.
            Assert.Equal("Cooper", context.ExecuteQuery<Lnl_Cardholder>(c => c.ID < 4).OrderBy(c => c.ALLOWEDVISITORS).ThenByDescending(c => c.LastName).ThenBy(c => c.ID).First().LastName);
            // No match gives null from FirstOrDefault, not an error.
            Assert.Null(context.ExecuteQuery<Lnl_Cardholder>(c => c.LastName == "Nobody").FirstOrDefault());
            Assert.Equal("Bob", context.ExecuteQuery<Lnl_Cardholder>(c => c.ID == 2).Single().FirstName);
            Assert.Equal("Baker", context.ExecuteQuery<Lnl_Cardholder>().First(c => c.LastName == "Baker").LastName);
            // OrderByDescending before Where must give the same first row as filtering first.
            Assert.Equal("Cooper", context.ExecuteQuery<Lnl_Cardholder>().OrderByDescending(c => c.ID).Where(c => c.ID < 4).First().LastName);
            Assert.Equal("Archer", Assert.Single(context.ExecuteQuery<Lnl_Cardholder>(c => c.LastName == "Archer").OrderBy(c => c.InternalId).ToList()).LastName);
            // Two rows with ID < 3 make Single throw InvalidOperationException, as LINQ to objects
            // does.
            Assert.Throws<InvalidOperationException>(() => context.ExecuteQuery<Lnl_Cardholder>(c => c.ID < 3).Single());
            Assert.Equal(3, (await context.ExecuteQuery<Lnl_Panel>(p => p.ID > 0).ToListAsync()).Count);
            Assert.Equal("Main Building Panel", (await context.ExecuteQuery<Lnl_Panel>(p => p.ID == 1).FirstOrDefaultAsync()).Name);
            // A query typed by the IPanel interface, filtering on the string PanelID, finds the
            // same three panels.
            Assert.Equal(3, (await context.ExecuteQuery<IPanel>(p => p.PanelID != "0").ToListAsync()).Count);

            // The call with 2 and 1 is still expected to return all three panels.
            Assert.Equal(3, context.GetInstances<Lnl_Panel>(2, 1).Count);
            // FilterString is in the server's own syntax, not LINQ. Although PageSize is 1, more
            // than one reader comes back, all on panel 1.
            var readers = await context.GetInstancesAsync<Lnl_Reader>(new OpenAccessQueryOptions { FilterString = "PanelID = 1", PageSize = 1, PageNumber = 1 });
            Assert.True(readers.Count > 1 && readers.All(r => r.PanelID == "1"));
            Assert.Contains(context.GetClassProperties(typeof(Lnl_Visitor)), p => p.PropertyName == "Organization");
        }

        [Fact]
        public void O3_Add_modify_delete_cardholder_badge_visitor_and_dropdown_value()
        {
            var context = Connected(_standIn);
            Lnl_Cardholder early = new Lnl_Cardholder(), early2 = new Lnl_Cardholder(), early3 = new Lnl_Cardholder();

            var cardholder = new Lnl_Cardholder { FirstName = "Zed", LastName = "Zulu", SSNO = "Z-O3" };
            context.AddInstance(cardholder);
            // AddInstance writes the server's new ID back onto the object; the test expects it
            // above 123.
            Assert.True(cardholder.ID > 123);

            cardholder.CITY = "Sligo";
            // Setting DEPT to a name the dropdown does not list yet adds that value, as the
            // PossibleValues check next shows.
            cardholder.SetUserDefinedProperty("DEPT", "Logistics");
            Assert.True(OAContext.OaClassProperties["Lnl_Cardholder"].First(p => p.PropertyName == "DEPT").PossibleValues.ContainsValue("Logistics"));
            // ModifyInstance returns the updated object, so CITY can be read straight from it.
            Assert.Equal("Sligo", context.ModifyInstance(cardholder).CITY);
            var back = context.ExecuteQuery<Lnl_Cardholder>(c => c.ID == cardholder.ID).First();
            Assert.Equal("Logistics", back.DEPT.Name);
            Assert.True(back.DEPT.ID > 0);
            // AddInstance returns the added object with its new ID.
            Assert.True(context.AddInstance(new Lnl_Department { Name = "Facilities" }).ID > 0);
            // A dropdown value added on the server after the objects read their field lists.
            cardholder.SetUserDefinedProperty("DEPT", "Facilities");
            var facilitiesId = context.ExecuteQuery<Lnl_Department>(d => d.Name == "Facilities").Single().ID;
            // early gets the new value by a JValue id and early2 by a JValue name; both must
            // resolve, the name giving the ID and the id giving the Name.
            early.SetUserDefinedProperty("DEPT", new Newtonsoft.Json.Linq.JValue(facilitiesId.Value));
            early2.SetUserDefinedProperty("DEPT", new Newtonsoft.Json.Linq.JValue("Facilities"));
            Assert.Equal((facilitiesId, "Facilities", facilitiesId), (cardholder.DEPT.ID, early.DEPT.Name, early2.DEPT.ID));
            // A field with no property of its own keeps its value when a plain id recaches the dropdown.
            early3.SetUserDefinedProperty("NOTE", "kept");
            // Here the id is a plain int, not a JValue.
            early3.SetUserDefinedProperty("DEPT", facilitiesId.Value);
            Assert.Equal(("Facilities", "kept"), (early3.DEPT.Name, early3.GetUserDefinedProperty("NOTE")));
            // A name the server does not list, set through a JValue, is refused with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => early.SetUserDefinedProperty("DEPT", new Newtonsoft.Json.Linq.JValue("No Such Dept")));
            // An unknown field reads as null, not an error.
            Assert.Null(cardholder.GetUserDefinedProperty("NO_SUCH_FIELD"));
            // GetPropertyValue reads a named property by reflection-style lookup and must match
            // the typed ID.
            Assert.Equal(cardholder.ID, cardholder.GetPropertyValue<int?>("ID"));

            var badge = new Lnl_Badge { PERSONID = cardholder.ID.Value, TYPE = new OpenAccessValueMappedProperty { ID = 2 }, STATUS = new OpenAccessValueMappedProperty { ID = 1 } };
            context.AddInstance(badge);
            // BADGEKEY is filled in by the add; the test expects it above 4.
            Assert.True(badge.BADGEKEY > 4);
            // TYPE ID 2 reads back as Contractor, the second name in the badge TYPE list checked
            // in O1.
            Assert.Equal("Contractor", context.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == badge.BADGEKEY).First().TYPE.Name);
            // A plain JSON round trip keeps an unset BADGEKEY null rather than turning it into 0.
            Assert.Null(Newtonsoft.Json.JsonConvert.DeserializeObject<Lnl_Badge>(Newtonsoft.Json.JsonConvert.SerializeObject(new Lnl_Badge())).BADGEKEY);
            int personId = cardholder.ID.Value;
            context.AddInstance(new Lnl_MultimediaObject { PersonID = personId, ImageType = GardaVia.LnlOpenAccess.ImageTypes.THUMBNAIL, Data = new byte[] { 1 } });
            Assert.Equal(GardaVia.LnlOpenAccess.ImageTypes.THUMBNAIL, context.ExecuteQuery<Lnl_MultimediaObject>(m => m.PersonID == personId).First().ImageType);

            var visitor = new Lnl_Visitor { FirstName = "Val", LastName = "Vega", Organization = "Acme" };
            // ToString includes the type name.
            Assert.Contains("Lnl_Visitor", visitor.ToString());
            context.AddInstance(visitor);
            Assert.Equal("Acme", context.ExecuteQuery<Lnl_Visitor>(v => v.ID == visitor.ID).First().Organization);
            context.DeleteInstance(visitor);

            // Deleting the cardholder also removes its badge, as the last check shows.
            context.DeleteInstance(cardholder);
            Assert.Null(context.ExecuteQuery<Lnl_Cardholder>(c => c.ID == cardholder.ID).FirstOrDefault());
            Assert.Null(context.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == badge.BADGEKEY).FirstOrDefault());
        }

        [Fact]
        public void O4_Access_levels_assign_remove_replace_and_reader_assignments()
        {
            var context = Connected(_standIn);
            // GetAllAccessLevels returns the three levels in exactly this order.
            Assert.Equal(new[] { "All Doors", "Lobby Only", "Server Room" }, context.GetAllAccessLevels().Select(l => l.Name));

            var cardholder = context.AddInstance(new Lnl_Cardholder { FirstName = "Ada", LastName = "Access" });
            var badge = context.AddInstance(new Lnl_Badge { PERSONID = cardholder.ID.Value, TYPE = new OpenAccessValueMappedProperty { ID = 1 }, STATUS = new OpenAccessValueMappedProperty { ID = 1 } });
            // Reads the badge back and joins its level ids in sorted order, for example 1,2,3.
            string Levels() => string.Join(",", context.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == badge.BADGEKEY).First().AccessAssignments.Select(a => a.AccessLevelId).OrderBy(a => a));

            // One level goes through AssignAccess with an activation time and two more by id
            // through AssignAccessLevel; both add to what the badge already has.
            badge.AssignAccess(new Lnl_AccessLevelAssignment { AccessLevelId = "2", ActivateDate = DateTime.UtcNow });
            badge.AssignAccessLevel(new List<int> { 1, 3 });
            Assert.Equal("1,2,3", Levels());
            // Removal goes through the cardholder rather than the badge, and must report true.
            Assert.True(cardholder.RemoveAccess(new Lnl_AccessLevelAssignment { AccessLevelId = "3" }));
            Assert.Equal("1,2", Levels());
            // The cardholder's own assignments name levels 1 and 2 as All Doors and Lobby Only.
            Assert.Equal(new[] { "All Doors", "Lobby Only" }, context.ExecuteQuery<Lnl_Cardholder>(c => c.ID == cardholder.ID).First().AccessAssignments.Select(a => a.AccessLevelName).OrderBy(n => n));

            // From 1,2 the badge must end with 1,3 after ReplaceAccessLevels(1).
            badge.ReplaceAccessLevels(1);
            Assert.Equal("1,3", Levels());
            badge.ReplacePin(1);
            Assert.Equal("1234", context.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == badge.BADGEKEY).First().PIN);

            var level = context.GetAllAccessLevels().Cast<Lnl_AccessLevel>().First(l => l.Id == "3");
            // The server logs the reader assignment as JSON with snake_case names, in reader,
            // panel, timezone order.
            Assert.True(level.SetReaderAssignments(new[] { new Lnl_AccessLevelReaderAssignment { PanelId = 1, ReaderId = 2, TimeZoneId = 1 } }));
            Assert.Contains("OA access level 3 reader assignments: [{\"reader_id\":2,\"panel_id\":1,\"timezone_id\":1}]", _standIn.Log.Lines);
            // Deleting the cardholder removes its badge and assignments with it.
            context.DeleteInstance(cardholder);
        }

        [Fact]
        public void O5_Hardware_commands_for_reader_panel_output_input_and_area()
        {
            var context = Connected(_standIn);

            var reader = context.ExecuteQuery<Lnl_Reader>(r => r.PanelID == "1" && r.ReaderID == "1").First();
            // Two different modes are set and read back in turn, so a GetReaderMode that ignored
            // SetMode cannot pass both checks.
            reader.SetMode(ReaderAccessMode.CardAndPin);
            Assert.Equal(ReaderAccessMode.CardAndPin, reader.GetReaderMode());
            reader.SetMode(ReaderAccessMode.CardOnly);
            Assert.Equal(ReaderAccessMode.CardOnly, reader.GetReaderMode());
            reader.SetBiometricVerifyMode(true);
            reader.SetFirstCardUnlockMode(true);
            reader.OpenDoor();
            // HardwareStatus is a flags value, so ToString lists the set flags comma-separated:
            // Online plus the two modes switched on just before.
            Assert.Equal("Online, BiometricVerify, FirstCardUnlock", ((ReaderStatus)reader.GetHardwareStatus(true)).HardwareStatus.ToString());
            // Switched back off so later tests find the reader as it was.
            reader.SetBiometricVerifyMode(false);
            reader.SetFirstCardUnlockMode(false);

            var panel = context.ExecuteQuery<Lnl_Panel>(p => p.ID == 1).First();
            panel.DownloadDatabase();
            panel.DownloadFirmware();
            panel.SetClock();
            panel.ResetUseLimit();
            panel.UpdateHardwareStatus();
            Assert.Equal(PanelHardwareStatus.Online, ((PanelStatus)panel.GetHardwareStatus()).HardwareStatus);
            // Panel 3's status is compared as an int to 0.
            Assert.Equal(0, (int)((PanelStatus)context.ExecuteQuery<Lnl_Panel>(p => p.ID == 3).First().GetHardwareStatus()).HardwareStatus);

            var output = context.ExecuteQuery<Lnl_ReaderOutput1>(o => o.PanelID == 1).First();
            output.Activate();
            // Activate leaves the output Active; after Pulse and Deactivate it reads Secure.
            Assert.Equal(OutputHardwareStatus.Active, output.GetHardwareStatus());
            output.Pulse();
            output.Deactivate();
            Assert.Equal(OutputHardwareStatus.Secure, output.GetHardwareStatus());

            var input = context.ExecuteQuery<Lnl_AlarmInput>(i => i.PanelID == 1).First();
            input.Mask();
            // Mask shows as Masked and UnMask returns the input to Secure.
            Assert.Equal(InputHardwareStatus.Masked, input.GetHardwareStatus());
            input.UnMask();
            Assert.Equal(InputHardwareStatus.Secure, input.GetHardwareStatus());

            // An Area built locally with only Id 2; the call goes through the last context made,
            // and the server logs the move of badge 1001.
            new Lnl_Area { Id = 2 }.MoveBadge(2, 1001, 1, 1);
            Assert.Contains("OA badge 1001 moved to area 2", _standIn.Log.Lines);
        }

        [Fact]
        public async Task O6_Send_incoming_events()
        {
            var context = Connected(_standIn);

            // Three ways to send: a synchronous source and text, an asynchronous source and text,
            // and an asynchronous full Lnl_IncomingEvent.
            context.SendEvent("GardaVia", "o6 sync text");
            await context.SendEventAsync("GardaVia", "o6 async text");
            await context.SendEventAsyncWithParams(new Lnl_IncomingEvent { EventSource = "Door", Description = "o6 granted", IsGrant = true, BadgeID = 1001, EventDevice = "1" });

            // The server log shows the description, two numbers in brackets, panel, device, source
            // and text; a plain SendEvent comes out as Generic Event on panel 0, device 0.
            Assert.True(Logged("'Generic Event' [27/0] panel 0 device 0 source 'GardaVia' text 'o6 sync text'"));
            Assert.True(Logged("source 'GardaVia' text 'o6 async text'"));
            // EventDevice "1" appears as device 1, and IsGrant gives the Access Granted
            // description.
            Assert.True(Logged("'Access Granted' [0/0] panel 0 device 1 source 'Door' text 'o6 granted'"));
        }

        [Fact]
        public async Task O9_Cardholder_query_with_badges_levels_and_paging()
        {
            var context = Connected(_standIn);

            // Each Include asks for one more layer of data per cardholder; WithAccessLevelList(3)
            // leaves only Alice, who holds the Server Room level.
            var withLevel = CardholderQueryEx<Cardholder>.Create(context).IncludeBadges().IncludeAccessLevels().IncludeReaders().IncludeTimezones()
                .WithAccessLevelList(new List<int> { 3 }).SetParallel(2);
            var alice = Assert.Single(await withLevel.ExecuteAsync().ToListAsync());
            Assert.Equal("Alice", alice.FirstName);
            // Levels are reached through the badge, not the cardholder, and carry their reader
            // assignments with the reader filled in.
            var levels = alice.badges.Single().access_levels;
            Assert.Equal(new[] { "All Doors", "Server Room" }, levels.Select(l => l.Name).OrderBy(n => n));
            Assert.Equal("Front Door", levels.First(l => l.Name == "All Doors").reader_assignments.First().reader.Name);

            var all = CardholderQueryEx<Cardholder>.Create(context).SetParallel(2);
            // Metadata is read once and compared with the full list: at least two pages, the total
            // matched, and no duplicate ids, so no page was dropped or read twice.
            var meta = await all.GetPagingMetadataAsync();
            var list = all.ExecuteAsync().ToList();
            Assert.True(meta.TotalPages >= 2);
            Assert.Equal(meta.TotalCount, list.Count);
            Assert.Equal(list.Count, list.Select(c => c.ID).Distinct().Count());

            // A Where condition reaches the request, for the items and for the paging counts.
            var archers = (ICardholderQueryBuilder<Cardholder>)all.ExecuteAsync(c => c.LastName == "Archer");
            Assert.Equal("Alice", Assert.Single(await ((IQueryable<Cardholder>)archers).ToListAsync()).FirstName);
            Assert.Equal(1, (await archers.GetPagingMetadataAsync()).TotalCount);

            // Over four pages: sorted pages keep their order, and Skip/Take asks for no page past the last.
            var fillers = Enumerable.Range(0, 200).Select(n => context.AddInstance(new Lnl_Cardholder { FirstName = "Page", LastName = "Filler" + n })).ToList();
            // The descending sort must hold across page boundaries, which comparing with a fresh
            // descending sort of the same ids checks.
            var ids = all.ExecuteAsync().OrderByDescending(c => c.ID).ToList().Select(c => c.ID).ToList();
            Assert.Equal(ids.OrderByDescending(i => i), ids);
            var pages = (await all.GetPagingMetadataAsync()).TotalPages;
            // Log count taken first, so only requests made by the Skip/Take below are searched.
            var before = _standIn.Log.Lines.Count;
            // Skip counts items, not pages: if pages is 5, skipping 5 items and taking 2 needs
            // only the first page, so the result is not empty.
            Assert.NotEmpty(await all.ExecuteAsync().Skip(pages).Take(2).ToListAsync());
            // The & after the number keeps a request for page 5 from matching page_number=50.
            Assert.DoesNotContain(_standIn.Log.Lines.Skip(before), l => l.Contains("/cardholders?") && l.Contains($"page_number={pages + 1}&"));
            fillers.ForEach(c => context.DeleteInstance(c));
        }

        [Fact]
        public void O9_Cardholder_query_json_converter_read_only_fields_dropdowns_and_null()
        {
            var context = Connected(_standIn);
            // Serializes with a converter built for the object's own type; readOnly decides
            // whether read-only fields such as LastChanged are written.
            string Write(object o, bool readOnly) => Newtonsoft.Json.JsonConvert.SerializeObject(o,
                new CardholderQueryJsonConverter(context, new CardholderQueryJsonConverterOptions { SerializeReadOnlyFields = readOnly }, o.GetType()));

            var changed = new Cardholder { FirstName = "Ann", LastChanged = new DateTime(2024, 1, 2) };
            Assert.Contains("LastChanged", Write(changed, true));
            Assert.DoesNotContain("LastChanged", Write(changed, false));
            // A dropdown without an ID is left out; the fields after it are still written.
            var written = Newtonsoft.Json.Linq.JObject.Parse(Write(new Lnl_Visit { Purpose = "Tour", Type = new OpenAccessValueMappedProperty(), VisitorId = 7 }, false));
            Assert.Equal(7, (int)written["VisitorId"]);
            Assert.Null(written["Type"]);
            // JSON null reads back as a null Cardholder rather than an empty one.
            Assert.Null(Newtonsoft.Json.JsonConvert.DeserializeObject<Cardholder>("null", new CardholderQueryJsonConverter(context, new CardholderQueryJsonConverterOptions(), typeof(Cardholder))));
            // A new badge, with no key, status or type, is written and read back.
            var badge = Write(new Badge(), true);
            // A new badge writes IsActive as false.
            Assert.Contains("\"IsActive\":false", badge);
            // Reading it back through the converter keeps BADGEKEY null.
            Assert.Null(Newtonsoft.Json.JsonConvert.DeserializeObject<Badge>(badge, new CardholderQueryJsonConverter(context, new CardholderQueryJsonConverterOptions(), typeof(Badge))).BADGEKEY);
        }

        [Fact]
        public async Task O10_Logged_events_last_reader_mode_and_generic_events()
        {
            var context = Connected(_standIn);
            // The window starts two seconds back, so the events made next fall inside it even if
            // the server's clock runs slightly behind.
            var start = DateTime.UtcNow.AddSeconds(-2);
            var reader = context.ExecuteQuery<Lnl_Reader>(r => r.PanelID == "1" && r.ReaderID == "2").First();
            reader.SetMode(ReaderAccessMode.Locked);
            context.SendEvent("GardaVia", "o10 generic");

            // The filter is in the server's syntax; the generic event just sent must be among the
            // results.
            var logged = await context.GetLoggedEvents("event_type = 27", 2);
            Assert.Contains(logged, e => e.event_text == "o10 generic");

            // Looks from start for this reader's last mode event. It must be the Locked mode set
            // above, compared by name because the two mode enums are different types.
            var last = context.GetLastReaderModeEvent(reader, start);
            Assert.Equal(ReaderAccessMode.Locked.ToString(), last.ReaderMode.ToString());
            Assert.Equal("2", last.Reader.ReaderID);

            // Only texts that were actually sent come back; never sent matches nothing, so exactly
            // one event is expected.
            var generic = context.GetGenericEvents(new List<string> { "o10 generic", "never sent" }, start, DateTime.UtcNow.AddSeconds(1));
            Assert.Equal("o10 generic", ((Lnl_LoggedEvent)Assert.Single(generic)).EventText);
        }

        [Fact]
        public async Task O11_Print_requests_and_printers()
        {
            var context = Connected(_standIn);

            // The server assigns the RequestId, which must not be empty.
            var request = await context.AddPrintRequest(2, "LOBBY-PC");
            Assert.False(string.IsNullOrEmpty(request.RequestId));
            var read = await context.GetPrintRequest(request.RequestId);
            Assert.Equal(request.RequestId, read.RequestId);
            Assert.Equal("Queued", read.Status);
            await context.DeletePrintRequest(request.RequestId);
            // After the delete, reading the request fails; any exception type is accepted.
            await Assert.ThrowsAnyAsync<Exception>(() => context.GetPrintRequest(request.RequestId));

            var printers = await context.GetPrinters();
            Assert.Equal("Default Badge Printer", printers.Single(p => p.IsDefault).PrinterName);
            // GetPrinters(2) narrows the list to one printer, at LOBBY-PC.
            Assert.Equal("LOBBY-PC", Assert.Single(await context.GetPrinters(2)).Workstation);
        }

        [Fact]
        public async Task O12_Partner_values_add_then_update_and_their_errors()
        {
            var context = Connected(_standIn);

            // None stored yet: an update is refused as missing; SetPartnerValue adds them.
            await Assert.ThrowsAsync<PacsObjectDoesNotExistException>(() => context.UpdatePartnerValues(new PartnerValues { PartnerValue1 = 1 }));
            await context.SetPartnerValue(1, 7);
            await context.SetPartnerValue(2, 8);
            // Once values are stored, a direct add is refused as already existing.
            await Assert.ThrowsAsync<PacsObjectAlreadyExistsException>(() => context.AddPartnerValues(new PartnerValues { PartnerValue1 = 1 }));

            // A new context tries an add first and falls back to an update.
            await Connected(_standIn).SetPartnerValue(3, 9);
            // The update keeps values 1 and 2 from before and sets 3, so the log shows all three.
            Assert.Contains("OA partner values updated: {\"partner_value_1\":7,\"partner_value_2\":8,\"partner_value_3\":9}", _standIn.Log.Lines);
        }

        [Fact]
        public void O13_Sql_jobs_open_the_configured_database()
        {
            // No SQL Server runs here: each call must get as far as opening the connection. The mode
            // change reason and the timezone monitor log the SqlException instead of throwing it.
            var logged = new MemoryAppender();
            ((Logger)LogManager.GetLogger(typeof(OAContext).Assembly, "GardaVia.LnlOpenAccess").Logger).AddAppender(logged);
            LogManager.GetRepository(typeof(OAContext).Assembly).Configured = true;
            // Returns the exception attached to the last captured event with exactly this message;
            // Last throws if none was logged.
            object LoggedWith(string message) => logged.GetEvents().Last(e => e.RenderedMessage == message).ExceptionObject;
            var config = Config(_standIn);
            // Port 1 on the loopback with a one second connect timeout, so each open fails
            // quickly.
            config.DatabaseConnectionString = "Server=127.0.0.1,1;Connect Timeout=1";
            var context = new OAContext(config);
            context.Connect();

            // These three calls let the SqlException through to the caller.
            Assert.Throws<SqlException>(() => context.GetDoorGroups());
            Assert.Throws<SqlException>(() => context.GetReaderActiveTimezone(new Lnl_Reader { PanelID = "1", ReaderID = "1" }));
            Assert.Throws<SqlException>(() => context.GetOutputActiveTimezone("Lnl_ReaderOutput1;1;1"));
            // The mode change reason catches the failure and still returns a result, with an
            // Unknown initiator.
            Assert.Equal(ReaderModeChangeInitiator.Unknown, context.GetReaderModeChangeReason("7", "1", "1", DateTime.UtcNow, "4", "31").Initiator);
            Assert.IsType<SqlException>(LoggedWith("Exception caught retrieving reader mode change details"));

            // zenlerel.settings switches the reader timezone monitor on; it starts with the reader mode listener.
            var settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ZenlerelSettings._FileName);
            // Written just before the start so the monitor switches on, and deleted right after
            // the stop so other tests run without it.
            File.WriteAllText(settings, "{ \"rtzmEnabled\": true }");
            context.StartReaderModeChangeListener();
            context.StopReaderModeChangeListener();
            File.Delete(settings);
            Assert.IsType<SqlException>(LoggedWith("Error getting reader timezone information from the database."));
        }

        [Fact]
        public async Task O3_Cardholders_by_change_and_activation_carry_only_their_own_badges_and_assignments()
        {
            var context = Connected(_standIn);
            // A window far in the future, so only the badges and assignments made here fall inside
            // it.
            DateTime from = new DateTime(2041, 3, 1), to = new DateTime(2041, 3, 31);
            var people = new[] { "Una", "Tom" }.Select(n => context.AddInstance(new Lnl_Cardholder { FirstName = n, LastName = "Own" })).ToList();
            // A pause of over a second puts since clearly after the cardholders were added, so
            // they can only be found by last change through the badges added next.
            await Task.Delay(1100);
            var since = DateTime.Now;
            // Each badge activates one day into the window and deactivates a year after it ends.
            var badges = people.Select(p => context.AddInstance(new Lnl_Badge { PERSONID = p.ID.Value, TYPE = new OpenAccessValueMappedProperty { ID = 1 }, STATUS = new OpenAccessValueMappedProperty { ID = 1 }, ACTIVATE = from.AddDays(1), DEACTIVATE = to.AddYears(1) })).ToList();
            // Each assignment activates two days into the window, on level 1, tied to its badge by
            // BadgeKey.
            foreach (var b in badges)
                context.AddInstance(new Lnl_AccessLevelAssignment { BadgeKey = b.BADGEKEY.Value, AccessLevelId = "1", Activate = from.AddDays(2) });

            // Cast to AccessControlContext to reach these queries.
            var changed = ((AccessControlContext)context).GetCardholdersByLastChanged(since);
            // Each changed cardholder must carry exactly one badge, its own, matched through
            // CardholderID.
            Assert.All(people, p => Assert.Equal(new[] { p.ID.ToString() }, changed.Single(c => c.InternalId == p.InternalId).Badges.Select(b => b.CardholderID)));
            var activated = ((AccessControlContext)context).GetCardholdersByActivate(from, to);
            // The activated cardholders are exactly the two added, sorted by InternalId parsed as
            // a number, so 9 sorts before 10.
            Assert.Equal(people.Select(p => p.InternalId), activated.Select(c => c.InternalId).OrderBy(i => int.Parse(i)));
            // Each activated cardholder has one badge and one assignment, and the assignment's
            // BadgeKey must be that badge's key.
            Assert.All(activated, c => Assert.Equal(((Lnl_Badge)Assert.Single(c.Badges)).BADGEKEY, ((Lnl_AccessLevelAssignment)Assert.Single(c.AccessAssignments)).BadgeKey));

            // A dropdown value that names no list fails with the server's answer, not with bad JSON.
            Assert.Contains("invalidtypename", Assert.Throws<PacsException>(() => context.AddInstance(new OpenAccessValueMappedProperty { Name = "None" })).Message);

            // A context not yet connected connects on the asynchronous modify.
            people[0].CITY = "Tuam";
            Assert.Equal("Tuam", (await ((AccessControlContext)new OAContext(Config(_standIn))).ModifyInstanceAsync(people[0])).CITY);
            // Deleting each cardholder also removes the badges and assignments added for it.
            people.ForEach(p => context.DeleteInstance(p));
        }
    }
}
