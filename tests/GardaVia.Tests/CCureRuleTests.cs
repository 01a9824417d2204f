/*
 * Exercises CCureContext against the server at _standIn.BaseUrl and then reads what that server
 * wrote to _standIn.Log. Each query test checks two things: the WHERE clause the context sent,
 * found through a per-test tag, and the rows that came back. The session tests count login lines
 * before and after CCureApi.Current.ExpireSessions or RefuseAfterLogin, so every call must cause
 * exactly the expected number of logins. The last test needs no server and feeds hand-built
 * notifications into the event types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.CCure;
using GardaVia.PacsCmn;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using StandIn;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>
    /// Joining this xUnit collection gives the class the shared StandInFixture and runs its tests
    /// one at a time with the other classes in the collection, which all read the same log and the
    /// same CCureApi.Current state.
    /// </summary>
    [Collection("StandIn")]
    public class CCureRuleTests
    {
        private readonly StandInFixture _standIn;

        public CCureRuleTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// Finds every logged GetAllWithCriteria request, parses the query string from the '?'
        /// onward, and takes the last WhereClause that contains marker. Last throws if nothing
        /// matches, so a missing request fails the test at this point.
        /// </summary>
        private string SentWhereClause(string marker) =>
            _standIn.Log.Lines.Where(l => l.Contains("GetAllWithCriteria?"))
                .Select(l => QueryHelpers.ParseQuery(l.Substring(l.IndexOf('?')))["WhereClause"].ToString())
                .Last(w => w.Contains(marker));

        [Fact]
        public void WhereClause_IsTranslatedFromThePredicate_AndSelectsTheRows()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            // The tag goes into each predicate below, so SentWhereClause picks out this test's
            // requests among everything in the shared log.
            var tag = CCureSetup.Tag();
            var lobby = "Lobby";

            // Trace: !(a == b) becomes NOT (...); the concatenation is evaluated to one literal
            // and its apostrophe is doubled; Contains on the captured local becomes LIKE
            // '%Lobby%'; the reversed 1002 == r.ControllerID is rewritten with the column first;
            // the OR group keeps its parentheses inside the AND chain.
            var readers = ctx.ExecuteQuery<Reader>(r => !(r.Name == "O'Neil " + tag) && r.Name.Contains(lobby) && (r.ControllerID == 1001 || 1002 == r.ControllerID)).ToList();
            Assert.Equal($"NOT (Name = 'O''Neil {tag}') AND Name LIKE '%Lobby%' AND (ControllerID = 1001 OR ControllerID = 1002)", SentWhereClause(tag));
            Assert.Equal(new[] { "Lobby In Reader", "Lobby Out Reader" }, readers.Select(r => r.Name));

            // Trace: == null becomes IS NULL, the enum member is sent as its number (0 here),
            // EndsWith becomes a leading-% LIKE, and != becomes <>.
            var doors = ctx.ExecuteQuery<Door>(d => d.OutReaderID == null && d.ModeStatus != CCureReaderModes.Unknown && d.Name.EndsWith(" Door") && d.Description != tag).ToList();
            Assert.Equal($"OutReaderID IS NULL AND ModeStatus <> 0 AND Name LIKE '% Door' AND Description <> '{tag}'", SentWhereClause(tag));
            Assert.Equal("Data Center Door", doors.Single().Name);

            var since = new DateTime(2001, 2, 3, 4, 5, 6);
            // Trace: false becomes 0, the DateTime is sent in ISO form without a zone, and the
            // model properties CardholderId and InternalId are sent under the column names GUID
            // and ObjectID.
            var people = ctx.ExecuteQuery<Personnel>(p => p.Disabled == false && p.LastModifiedTime > since && p.CardholderId != tag && p.InternalId == "1801").ToList();
            Assert.Equal($"Disabled = 0 AND LastModifiedTime > '2001-02-03T04:05:06' AND GUID <> '{tag}' AND ObjectID = '1801'", SentWhereClause(tag));
            Assert.Equal("Seed", people.Single().LastName);
        }

        [Fact]
        public async Task ExpiredSession_IsLoggedInAgain_OnQueryPostAndValidate()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var tag = CCureSetup.Tag();
            // The log only grows, so the difference between two counts is the number of logins
            // made between them.
            int Logins() => _standIn.Log.Lines.Count(l => l.StartsWith("CCURE login admin"));
            var logins = Logins();

            // Each of the three calls below (query, event post, validate) meets an expired session
            // and must log in again exactly once, which is why the count rises by 3.
            CCureApi.Current.ExpireSessions();
            Assert.Equal("Lobby Door", ctx.ExecuteQuery<Door>(d => d.ObjectID == 1301).Single().Name);
            CCureApi.Current.ExpireSessions();
            await ctx.SendEventAsync("", "after expiry " + tag);
            // The event is posted asynchronously, so the test waits for its line to reach the log
            // before checking it.
            Assert.NotNull(await CCureSetup.Logged(_standIn, $"CCURE event LogMessage 'after expiry {tag}'"));
            CCureApi.Current.ExpireSessions();
            ctx.ValidateConnection();
            Assert.Equal(logins + 3, Logins());
        }

        [Fact]
        public async Task KeepAlive_LogsInAgainForAnExpiredSession()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            int Logins() => _standIn.Log.Lines.Count(l => l.StartsWith("CCURE login admin"));

            Assert.True(await ctx.WebClient.TestKeepAlive());
            Assert.Contains(_standIn.Log.Lines, l => l.StartsWith("POST /victorWebService/api/v2/session/keepalive"));

            var logins = Logins();
            CCureApi.Current.ExpireSessions();
            // After the sessions expire, the keep-alive must still report true, and it does so by
            // logging in once more.
            Assert.True(await ctx.WebClient.TestKeepAlive());
            Assert.Equal(logins + 1, Logins());
        }

        [Fact]
        public async Task PersistentUnauthorized_IsRetriedOnceAfterLogin_ThenThrown()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            int Logins() => _standIn.Log.Lines.Count(l => l.StartsWith("CCURE login admin"));
            // Checks that a call, while the server keeps refusing, logs in exactly once, retries,
            // and then throws the server's session message rather than retrying forever.
            async Task RefusedAfterOneLogin(Func<Task> call)
            {
                var logins = Logins();
                // WaitAsync bounds each call at 20 seconds, so a retry loop fails the test instead
                // of hanging it.
                var e = await Assert.ThrowsAnyAsync<Exception>(() => call().WaitAsync(TimeSpan.FromSeconds(20)));
                Assert.Contains("Session is invalid or has expired.", e.Message);
                Assert.Equal(logins + 1, Logins());
            }
            var person = new Personnel { ObjectID = 1801 };
            // The flag lives on the shared CCureApi.Current, so it is reset in finally; otherwise
            // later tests in the collection would also be refused.
            CCureApi.Current.RefuseAfterLogin = true;
            try
            {
                await RefusedAfterOneLogin(() => ctx.SendEventAsync("", "refused"));
                await RefusedAfterOneLogin(() => ctx.AttachEventLogMessageAsync(new CCure.ObjectModel.PersistEventLogMessage { logMessage = "refused" }));
                await RefusedAfterOneLogin(() => ctx.GetHistoricEventsAsync(DateTime.Now.AddHours(-1), DateTime.Now));
                await RefusedAfterOneLogin(() => ctx.AddCcureInstanceAsync(new Personnel { LastName = "Refused" }, "LastName"));
                await RefusedAfterOneLogin(() => ctx.ModifyCcureInstanceAsync<Personnel>(1801, new List<KeyValuePair<string, string>> { new("LastName", "Refused") }));
                await RefusedAfterOneLogin(() => ctx.DeleteInstanceAsync(person));
                await RefusedAfterOneLogin(() => person.AssignPhotoAsync("AAA=", false));
            }
            finally
            {
                CCureApi.Current.RefuseAfterLogin = false;
            }
        }

        [Fact]
        public async Task Pin_IsMaskedInTheDebugLog()
        {
            using var ctx = CCureSetup.Connected(_standIn);
            var logged = new MemoryAppender();
            // The MemoryAppender is attached only to the CCureWebClient logger in the assembly's
            // repository, so it collects that client's debug output and nothing else.
            var logger = (Logger)LogManager.GetLogger(typeof(CCureContext).Assembly, "GardaVia.CCure.CCureWebClient").Logger;
            logger.AddAppender(logged);
            LogManager.GetRepository(typeof(CCureContext).Assembly).Configured = true;
            Assert.True(await ctx.ModifyCcureInstanceAsync<Credential>(1811, new List<KeyValuePair<string, string>> { new("DecodedPIN", "4321") }));
            // Removed before the asserts so later logging in the same process is not collected.
            logger.RemoveAppender(logged);
            // The update request must be logged, but with its property values shown as asterisks;
            // the next assert checks that the PIN digits appear in no message at all.
            Assert.Contains(logged.GetEvents(), e => e.RenderedMessage.Contains("Objects/Update") && e.RenderedMessage.Contains("[PropertyValues[]] = [*****]"));
            Assert.DoesNotContain(logged.GetEvents(), e => e.RenderedMessage.Contains("4321"));
        }

        [Fact]
        public async Task WrongCredentialsOrAddress_AreRefused()
        {
            var wrongPassword = CCureSetup.Context(_standIn.BaseUrl, "wrong");
            var login = await Assert.ThrowsAnyAsync<Exception>(() => wrongPassword.ConnectAsync());
            Assert.Contains("Invalid user name or password", login.Message);

            var wrongAddress = new CCureContext { ApiAddress = _standIn.BaseUrl + "victorWebService/", UserName = "admin", Password = "admin" };
            // The address has an extra path segment, and the client reports a login page in the
            // reply instead of failing on it silently.
            Assert.Contains("Login page detected", Assert.ThrowsAny<Exception>(() => wrongAddress.Connect()).Message);

            // Live events: the server refuses the subscription, and the listener says so.
            using var events = new CCureHardwareEventQuery<JournalGenericEvent>(wrongPassword, "");
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => events.StartListenAsync(null));
        }

        [Fact]
        public void LiveNotification_IsParsed_IntoAccessStatusJournalAndReaderModeEvents()
        {
            const string door = "{\"ClassType\":\"SoftwareHouse.NextGen.Common.SecurityObjects.iStarDoor\",\"GUID\":\"door-1\",\"ObjectID\":1301}";
            const string person = "{\"ClassType\":\"SoftwareHouse.NextGen.Common.SecurityObjects.Personnel\",\"GUID\":\"person-1\",\"ObjectID\":1801}";
            // Builds a Notification from JSON the way one arrives. XmlMessage is run through
            // SerializeObject so its quotes are escaped, and each string in objects becomes one
            // MessageObjects entry.
            CCure.Notification Wire(string type, string xml, params string[] objects) => JsonConvert.DeserializeObject<CCure.Notification>(
                $"{{\"_actionType\":0,\"XmlMessage\":{JsonConvert.SerializeObject(xml)},\"IncidentGuid\":\"inc-1\",\"MessageType\":\"{type}\"," +
                $"\"MessageObjects\":[{string.Join(",", objects)}],\"TimeStamp\":\"2024-05-06T07:08:09Z\",\"AdditionalInfo\":null}}");

            var admitted = new AccessEvent { Notification = Wire("CardAdmitted",
                "<LogMessage ft=\"CardAdmitted\"><Message>in</Message><StateCode>Admit</StateCode><PrimaryObjectName>Seed, Sam</PrimaryObjectName>" +
                "<Direction>OutDirection</Direction><CHUID><Card>10001</Card></CHUID><AdmitCode>Admit</AdmitCode></LogMessage>", door, person) };
            // The door and person GUIDs come from the iStarDoor and Personnel entries in
            // MessageObjects, the badge from CHUID/Card, and the EventUId from IncidentGuid.
            Assert.Equal((true, "10001", AccessDirection.OutDirection, "door-1", "person-1", "inc-1"),
                (admitted.AccessGranted, admitted.BadgeId, admitted.Direction, admitted.DoorGuid, admitted.PersonnelGuid, admitted.EventUId));
            // UtcTime comes from the notification's TimeStamp.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), admitted.UtcTime.ToUniversalTime());

            var unknownCard = new AccessEvent { Notification = Wire("CardRejected",
                "<LogMessage ft=\"CardRejected\"><Message>x</Message><StateCode>Reject</StateCode><CHUID><Card>555</Card></CHUID><RejectCode>UnknownCard</RejectCode></LogMessage>", door) };
            // With an UnknownCard reject, the card number is not passed on and BadgeId reads "-1".
            // With no Direction element, the direction is InDirection, and with no Personnel
            // entry, PersonnelGuid is null.
            Assert.Equal((false, "-1", AccessDirection.InDirection, (string)null), (unknownCard.AccessGranted, unknownCard.BadgeId, unknownCard.Direction, unknownCard.PersonnelGuid));

            var journal = new JournalGenericEvent { Notification = Wire("LogMessage", "<LogMessage ft=\"LogMessage\"><Message>hello</Message></LogMessage>") };
            Assert.Equal("hello", ((IEvent)journal).Description);

            var commFail = new StatusChangeEvent { Notification = Wire("ObjectChangedState",
                "<LogMessage ft=\"ObjectChangedState\"><Message>m</Message><StateCode>CommunicationsFailure</StateCode></LogMessage>", door) };
            // The CommunicationsFailure state code maps to Offline, and DeviceId is the GUID of
            // the door object.
            Assert.Equal((DeviceStatus.Offline, "door-1"), (commFail.CommunicationStatus, commFail.DeviceId));

            var mode = new CCureReaderModeChangeEvent { Notification = Wire("ObjectChangedState",
                "<LogMessage ft=\"ObjectChangedState\"><Message>m</Message><StateCode>Unlocked</StateCode></LogMessage>", door) };
            Assert.Equal(DoorAccessModes.Unlocked, mode.ReaderMode);
        }
    }
}
