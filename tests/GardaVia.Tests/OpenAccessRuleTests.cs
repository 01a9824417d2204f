/*
 * Checks the rules the OpenAccess query layer keeps against the server that StandInFixture runs
 * in-process: the filter text written for each kind of predicate, that paged reads return every
 * record exactly once, which exception each server error becomes, and how JSON is read and
 * written. Each test gets a connected context from OpenAccessJobTests.Connected, runs queries, and
 * then reads the requests it sent back out of the fixture's shared log. Because of this, the
 * expected names and counts depend on the cardholders the server holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using GardaVia.LnlOpenAccess;
using GardaVia.LnlOpenAccess.Exceptions;
using GardaVia.PacsCmn.Exceptions;
using GardaVia.PacsCmn.LinqProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>
    /// The rules the OpenAccess jobs rest on: the filter text QueryTranslator writes, paging, error mapping, and how
    /// OaDeserializer / OaJsonConverter read and write the server's JSON.
    /// </summary>
    [Collection("StandIn")]
    public class OpenAccessRuleTests
    {
        /// <summary>
        /// One instance is shared by every class in the StandIn collection, so the log holds
        /// requests from earlier tests as well.
        /// </summary>
        private readonly StandInFixture _standIn;

        public OpenAccessRuleTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        /// <summary>Runs the query and returns the filter parameter of the request it sent for Lnl_Cardholder.</summary>
        private (List<string> LastNames, string Filter) Run(IQueryable<Lnl_Cardholder> query)
        {
            // The names are sorted so that the assertions do not depend on the order in which the
            // server returns records.
            var names = query.ToList().Select(c => c.LastName).OrderBy(n => n).ToList();
            // Takes the last logged Lnl_Cardholder request that carries a filter, so it must run
            // straight after ToList. A paged read logs one line per page, and every one of those
            // lines has the same filter.
            var line = _standIn.Log.Lines.Last(l => l.StartsWith("GET /api/access/onguard/openaccess/instances?type_name=Lnl_Cardholder&") && l.Contains("filter="));
            // The substring starts at '?', and ParseQueryString skips that character and
            // URL-decodes the filter value.
            return (names, HttpUtility.ParseQueryString(line.Substring(line.IndexOf('?')))["filter"]);
        }

        [Fact]
        public void Filter_text_for_predicates()
        {
            var context = OpenAccessJobTests.Connected(_standIn);
            var city = "Cork";

            // The OR is kept in parentheses because AND binds tighter, and the captured local city
            // is written as a quoted constant.
            var grouped = Run(context.ExecuteQuery<Lnl_Cardholder>(c => (c.LastName == "Archer" || c.LastName == "Baker") && c.CITY == city));
            Assert.Equal("(LastName = \"Archer\" OR LastName = \"Baker\") AND CITY = \"Cork\"", grouped.Filter);
            Assert.Equal(new[] { "Baker" }, grouped.LastNames);

            var negated = Run(context.ExecuteQuery<Lnl_Cardholder>(c => !(c.ID > 1 && c.ALLOWEDVISITORS == false) && c.ID < 4));
            // NOT is written with a leading space, and a bool is compared as 0. Of the seeded
            // cardholders, only Archer passes.
            Assert.Equal(" NOT (ID > 1 AND ALLOWEDVISITORS = 0) AND ID < 4", negated.Filter);
            Assert.Equal(new[] { "Archer" }, negated.LastNames);

            var like = Run(context.ExecuteQuery<Lnl_Cardholder>(c => c.Email.Contains("@example") && c.FirstName.StartsWith("Ca") && c.SSNO != "a\"b"));
            // Contains becomes LIKE "%…%", StartsWith becomes LIKE "…%", and a double quote inside
            // a value is escaped with a backslash.
            Assert.Equal("Email LIKE \"%@example%\" AND FirstName LIKE \"Ca%\" AND SSNO != \"a\\\"b\"", like.Filter);
            Assert.Equal(new[] { "Cooper" }, like.LastNames);

            var dated = Run(context.ExecuteQuery<Lnl_Cardholder>(c => c.LastChanged >= new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc) && c.ID <= 3));
            // A UTC DateTime is written as an ISO string that ends in Z.
            Assert.Equal("LastChanged >= \"2024-01-03T00:00:00Z\" AND ID <= 3", dated.Filter);
            Assert.Equal(new[] { "Baker", "Cooper" }, dated.LastNames);

            var chained = Run(context.ExecuteQuery<Lnl_Cardholder>(c => c.ID < 4).Where(c => c.LastName != "Baker"));
            // A Where chained after ExecuteQuery is joined to the first predicate with AND.
            Assert.Equal("ID < 4 AND LastName != \"Baker\"", chained.Filter);
            Assert.Equal(new[] { "Archer", "Cooper" }, chained.LastNames);

            // Numbers are written with a decimal point whatever the culture.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            var culture = CultureInfo.CurrentCulture;
            // The culture is changed for the whole thread and restored in the finally block, so a
            // failure cannot leave later tests with a comma decimal separator.
            CultureInfo.CurrentCulture = comma;
            (List<string> LastNames, string Filter) fraction;
            try { fraction = Run(context.ExecuteQuery<Lnl_Cardholder>(c => c.ID < 2.5)); } finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal("ID < 2.5", fraction.Filter);
            // ID is compared as a double against 2.5, so IDs 1 and 2 (Archer and Baker) pass.
            Assert.Equal(new[] { "Archer", "Baker" }, fraction.LastNames);

            // The query text (not folded beforehand) writes captured values, members of captured objects and static
            // members as constants.
            var archer = new { LastName = "Archer" };
            // ToString shows the query string without sending it, including the default
            // page_number=1 and page_size=100. DateTime.MinValue has an Unspecified kind, so no Z
            // is written.
            Assert.Equal("filter=CITY = \"Cork\" AND LastName = \"Archer\" AND LastChanged > \"0001-01-01T00:00:00\"&page_number=1&page_size=100",
                context.ExecuteQuery<Lnl_Cardholder>(c => c.CITY == city && c.LastName == archer.LastName && c.LastChanged > DateTime.MinValue).ToString());
        }

        [Fact]
        public async Task Paging_reads_every_page_once()
        {
            var context = OpenAccessJobTests.Connected(_standIn);

            var all = context.ExecuteQuery<Lnl_Cardholder>().ToList();
            // More than 120 records forces at least two pages of 100, and the distinct-ID check
            // shows that no page was read twice.
            Assert.True(all.Count > 120);
            Assert.Equal(all.Count, all.Select(c => c.ID).Distinct().Count());
            Assert.Equal(all.Count, (await context.ExecuteQuery<Lnl_Cardholder>(c => c.ID > 0).ToListAsync()).Count);
            // A page size of 40 must still give the same set of IDs.
            Assert.Equal(all.Count, context.GetInstances<Lnl_Cardholder>(40).Select(c => c.ID).Distinct().Count());
            Assert.Equal(all.Count, (await context.GetInstancesAsync<Lnl_Cardholder>(new OpenAccessQueryOptions { PageSize = 50, PageNumber = 1 })).Count);

            // Skip and Take count pages: Skip(2).Take(1) is page 2 alone.
            var second = context.ExecuteQuery<Lnl_Cardholder>().Skip(2).Take(1).ToList();
            // Skip(2).Take(1) reads only page 2 of 100 records. The expected count of all.Count -
            // 100 holds only while the total is at most 200.
            Assert.Equal(all.Count - 100, second.Count);
            Assert.DoesNotContain(second, c => c.ID <= 100);
        }

        [Fact]
        public async Task Server_errors_map_to_exceptions()
        {
            // With a bad password, the error code the server returns is carried in the
            // PacsException message.
            var wrongPassword = new OAContext(OpenAccessJobTests.Config(_standIn, password: "wrong"));
            var refused = await Assert.ThrowsAsync<PacsException>(() => wrongPassword.ConnectAsync());
            Assert.Contains("openaccess.authentication.invalidinternallogin", refused.Message);

            var config = OpenAccessJobTests.Config(_standIn);
            config.ClientId = "NOT_AN_APPLICATION";
            var wrongApp = await Assert.ThrowsAsync<PacsException>(() => new OAContext(config).ConnectAsync());
            Assert.Contains("openaccess.general.invalidapplicationid", wrongApp.Message);

            var context = OpenAccessJobTests.Connected(_standIn);
            // Deleting an ID the server does not hold maps to PacsObjectDoesNotExistException.
            Assert.Throws<PacsObjectDoesNotExistException>(() => context.DeleteInstance(new Lnl_Cardholder { ID = 99999, FirstName = "No", LastName = "One" }));
            var level = new Lnl_AccessLevelAssignment { BadgeKey = 1, AccessLevelId = "1" };
            // This relies on badge 1 already holding access level 1 on the server, so the add is
            // rejected as a duplicate.
            Assert.Throws<PacsObjectAlreadyExistsException>(() => context.AddInstance(level));
        }

        [Fact]
        public void Json_read_from_server_shape_and_written_without_read_only_fields()
        {
            var context = OpenAccessJobTests.Connected(_standIn);

            var page = OaDeserializer.Parse<Lnl_Badge>(@"{""page_number"":2,""page_size"":2,""total_pages"":3,""total_items"":5,""count"":2,""type_name"":""Lnl_Badge"",
                ""item_list"":[{""type_name"":""Lnl_Badge"",""property_value_map"":{""BADGEKEY"":7,""ID"":1007,""PERSONID"":2,""TYPE"":2,""STATUS"":1,""ACTIVATE"":""2024-03-01T08:00:00+02:00"",""PIN"":""0042""}},
                               {""BADGEKEY"":8,""ID"":1008,""PERSONID"":3,""TYPE"":1,""STATUS"":2}]}");
            Assert.Equal((2, 3, 5), (page.page_number, page.total_pages, page.total_items));
            var first = page.item_list[0];
            // PIN stays the string 0042 with its leading zeros kept, and the TYPE code 2 is read
            // into a value whose Name is Contractor.
            Assert.Equal("7 1007 0042 Contractor", $"{first.BADGEKEY} {first.ID} {first.PIN} {first.TYPE.Name}");
            // The +02:00 offset is applied when reading, so 08:00 local becomes 06:00 UTC.
            Assert.Equal(new DateTime(2024, 3, 1, 6, 0, 0), first.ACTIVATE.ToUniversalTime());
            // STATUS is read into StatusId.
            Assert.Equal("8 2", $"{page.item_list[1].BADGEKEY} {page.item_list[1].StatusId}");
            Assert.Equal(9, Assert.Single(OaDeserializer.Parse<Lnl_Badge>(@"{""BADGEKEY"":9,""TYPE"":1,""STATUS"":1}").item_list).BADGEKEY);

            var cardholder = new Lnl_Cardholder { ID = 5, FirstName = "Wendy", LastName = "Write", LastChanged = DateTime.Now, DEPT = new OpenAccessValueMappedProperty { ID = 2 } };
            var converter = new OaJsonConverter(context, typeof(OpenAccessBaseObject), typeof(Dictionary<string, string>), typeof(OpenAccessValueMappedProperty));
            var sent = JObject.Parse(JsonConvert.SerializeObject(new OaInstance<Lnl_Cardholder> { type_name = "Lnl_Cardholder", property_value_map = cardholder }, converter));
            var map = (JObject)sent["property_value_map"];
            // DEPT, a value-mapped property, is written as its ID alone.
            Assert.Equal("5 Wendy 2", $"{map["ID"]} {map["FirstName"]} {map["DEPT"]}");
            // LastChanged is set but left out of the written map, and the check ignores case.
            Assert.Null(map.Property("LastChanged", StringComparison.OrdinalIgnoreCase));
        }
    }
}
