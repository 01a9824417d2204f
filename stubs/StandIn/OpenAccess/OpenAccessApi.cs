// Stands in for the access-control server's OpenAccess REST API (base /api/access/onguard/openaccess/) as 001's
// OAContext / OpenAccessWebClient call it: directories, authentication, type schemas, instances with filter, order
// and paging, execute_method, cardholders, logged_events, access_level, badge print requests, partner_values,
// version, keepalive, licensedata, event_subscriptions, and the event bridge hub (OaEvents.cs). Data: openaccess-seed.json.
namespace StandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class OpenAccessApi
    {
        public const string Prefix = "/api/access/onguard/openaccess/";

        public static void Map(WebApplication app, StandInLog log)
        {
            new OaServer(log, (JObject)OaServer.Json(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "openaccess-seed.json")))).Map(app);
        }
    }

    public partial class OaServer
    {
        private readonly StandInLog _log;
        private readonly object _sync = new object();
        private readonly Dictionary<string, DateTime> _sessions = new Dictionary<string, DateTime>();
        private readonly Dictionary<int, JArray> _levelReaders = new Dictionary<int, JArray>();
        private readonly List<JObject> _printRequests = new List<JObject>();
        private JObject _partnerValues;
        private static readonly TimeSpan SessionLife = TimeSpan.FromMinutes(30);

        public OaServer(StandInLog log, JObject seed)
        {
            _log = log;
            _seed = seed;
            LoadSeed();
            foreach (var p in ((JObject)seed["access_level_readers"]).Properties()) _levelReaders[int.Parse(p.Name)] = (JArray)p.Value;
        }

        private static string Q(HttpContext h, string name) => h.Request.Query[name].FirstOrDefault();

        /// <summary>Maps one call. auth: 0 none, 1 Application-Id, 2 Application-Id and Session-Token.</summary>
        private void Route(WebApplication app, string verb, string path, int auth, Func<HttpContext, JObject, JToken> handler)
        {
            app.MapMethods(OpenAccessApi.Prefix + path, new[] { verb }, async (HttpContext http) =>
            {
                string text = await new StreamReader(http.Request.Body).ReadToEndAsync();
                JToken reply;
                int status = 200;
                try
                {
                    var body = string.IsNullOrWhiteSpace(text) ? new JObject() : Json(text) as JObject ?? new JObject();
                    lock (_sync)
                    {
                        LogGatewayHeaders("OA " + path, http.Request.Headers);
                        Authorize(http.Request.Headers, auth);
                        reply = handler(http, body);
                    }
                }
                catch (Exception ex) when (ex is OaError || ex is FormatException || ex is JsonException)
                {
                    var err = ex as OaError ?? OaError.Bad("openaccess.general.invalidrequest", ex.Message);
                    status = err.Status;
                    reply = err.Body();
                    _log.Write($"OA {http.Request.Method} {path} -> {status} {err.Code}: {err.Message}");
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = new OaError(500, "openaccess.general.internalerror", ex.Message).Body();
                    _log.Write($"OA {http.Request.Method} {path} -> 500 (stand-in failure): {ex}");
                }
                http.Response.StatusCode = status;
                http.Response.ContentType = "application/json";
                await http.Response.WriteAsync(reply.ToString(Formatting.None));
            });
        }

        private void LogGatewayHeaders(string what, IHeaderDictionary headers)
        {
            string auth = headers["Authorization"];
            if (string.IsNullOrEmpty(auth)) return;
            var mwh = string.Join(" ", headers.Where(h => h.Key.StartsWith("MWH-", StringComparison.OrdinalIgnoreCase)).Select(h => $"{h.Key}={h.Value}"));
            _log.Write($"{what}: gateway Authorization {GatewayTokens.Describe(auth)} {mwh}".TrimEnd());
        }

        private void Authorize(IHeaderDictionary headers, int auth)
        {
            if (auth == 0) return;
            if (!_seed["application_ids"].Values<string>().Contains((string)headers["Application-Id"]))
                throw new OaError(401, "openaccess.general.invalidapplicationid", $"The application id [{headers["Application-Id"]}] is not valid");
            if (auth == 2) CheckSession(headers["Session-Token"]);
        }

        private void CheckSession(string token)
        {
            if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
                throw new OaError(401, "openaccess.general.invalidsessiontoken", "The session token is not valid or has expired");
            _sessions[token] = DateTime.UtcNow + SessionLife;
        }

        private static JObject List(IEnumerable<JToken> items)
        {
            var arr = new JArray();
            foreach (var i in items) arr.Add(i);
            return new JObject { ["page_number"] = 1, ["page_size"] = arr.Count, ["total_pages"] = 1, ["total_items"] = arr.Count, ["count"] = arr.Count, ["item_list"] = arr };
        }

        public void Map(WebApplication app)
        {
            MapEventBridge(app);

            // Connect and session
            Route(app, "GET", "directories", 1, (h, b) => List(_seed["directories"]));
            Route(app, "POST", "authentication", 1, (h, b) => LogOn(b));
            Route(app, "DELETE", "authentication", 2, (h, b) =>
            {
                _sessions.Remove(h.Request.Headers["Session-Token"]);
                _log.Write("OA logged off");
                return new JObject();
            });
            Route(app, "GET", "keepalive", 2, (h, b) => new JObject());
            Route(app, "GET", "version", 2, (h, b) => _seed["version"]);
            Route(app, "GET", "settings/password_policy", 2, (h, b) => _seed["password_policy"]);
            Route(app, "GET", "licensedata", 2, (h, b) =>
                List(((JArray)_seed["licenses"]).Where(l => (string)l["feature_id"] == Q(h, "feature_id")).Select(l => (JToken)l["data"])));

            // Types and instances
            Route(app, "GET", "type", 2, (h, b) => Schema(Type(Q(h, "type_name"))));
            Route(app, "GET", "instances", 2, (h, b) =>
            {
                var t = Type(Q(h, "type_name"));
                return Page(h, t.Items, t.Name, t.Get, o => Wrap(t, o));
            });
            Route(app, "POST", "instances", 2, (h, b) => Add(Type(Q(h, "type_name") ?? (string)b["type_name"]), Pvm(b)));
            Route(app, "PUT", "instances", 2, (h, b) => Modify(Type(Q(h, "type_name") ?? (string)b["type_name"]), Pvm(b)));
            Route(app, "DELETE", "instances", 2, (h, b) => Delete(Type(Q(h, "type_name") ?? (string)b["type_name"]), Pvm(b)));
            Route(app, "POST", "execute_method", 2, (h, b) => Execute(b));
            Route(app, "GET", "cardholders", 2, Cardholders);
            Route(app, "GET", "logged_events", 2, (h, b) => Page(h, _loggedEvents, "logged_events", (o, n) => o.GetValue(n, StringComparison.OrdinalIgnoreCase), o => o));
            Route(app, "PUT", "access_level/{id}", 2, (h, b) =>
            {
                var id = (string)h.Request.RouteValues["id"];
                FindOrThrow(Type("Lnl_AccessLevel"), new JObject { ["Id"] = id });
                _levelReaders[int.Parse(id)] = (JArray)b["readers"] ?? new JArray();
                _log.Write($"OA access level {id} reader assignments: {_levelReaders[int.Parse(id)].ToString(Formatting.None)}");
                return new JObject { ["Id"] = id, ["readers"] = _levelReaders[int.Parse(id)] };
            });

            // Badge printing
            Route(app, "POST", "badge/{key}/print_request", 2, (h, b) =>
            {
                var key = (string)h.Request.RouteValues["key"];
                FindOrThrow(Type("Lnl_Badge"), new JObject { ["BADGEKEY"] = key });
                var req = new JObject
                {
                    ["badge_print_request_id"] = Guid.NewGuid().ToString("N"),
                    ["BadgeKey"] = long.Parse(key),
                    ["Workstation"] = b["Workstation"] ?? b["workstation"],
                    ["submitted_at"] = Now(),
                    ["Status"] = "Queued",
                    ["Message"] = "",
                    ["Version"] = "1.0",
                };
                _printRequests.Add(req);
                _log.Write($"OA print request {req["badge_print_request_id"]} for badge {key}");
                return req;
            });
            Route(app, "GET", "badge/{id}/print_request", 2, (h, b) => PrintRequest(h));
            Route(app, "DELETE", "badge/{id}/print_request", 2, (h, b) =>
            {
                _printRequests.Remove(PrintRequest(h));
                return new JObject();
            });
            Route(app, "GET", "badge_printers", 2, (h, b) => new JObject
            {
                ["printers"] = new JArray(_seed["badge_printers"].Where(p => Q(h, "badge_type_id") == null || (string)p["badge_type_id"] == Q(h, "badge_type_id"))),
            });

            // Partner values
            Route(app, "POST", "partner_values", 2, (h, b) =>
            {
                if (_partnerValues != null) throw OaError.Exists("Partner values already exist");
                _log.Write($"OA partner values added: {b.ToString(Formatting.None)}");
                return _partnerValues = b;
            });
            Route(app, "PUT", "partner_values", 2, (h, b) =>
            {
                if (_partnerValues == null) throw OaError.NotFound("There is no object of partner values to update");
                _partnerValues.Merge(b);
                _log.Write($"OA partner values updated: {_partnerValues.ToString(Formatting.None)}");
                return _partnerValues;
            });

            // Event subscriptions (the hub is in OaEvents.cs)
            Route(app, "GET", "event_subscriptions", 2, (h, b) => List(_subscriptions.Values.Select(s => (JToken)s.Json())));
            Route(app, "POST", "event_subscriptions", 2, (h, b) => AddSubscription(b));
            Route(app, "GET", "event_subscriptions/{id}", 2, (h, b) => Subscription(h).Json());
            Route(app, "DELETE", "event_subscriptions/{id}", 2, (h, b) =>
            {
                var s = Subscription(h);
                _subscriptions.Remove(s.Id);
                _log.Write($"OA event subscription {s.Id} deleted");
                return s.Json();
            });

            // Stand-in only: push a hardware event (fields as OaHardwareEvent reads them; defaults filled in).
            Route(app, "POST", "standin/hardware_event", 0, (h, b) => HardwareEvent(b));
        }

        private JObject LogOn(JObject b)
        {
            var dir = ((string)b["directory_id"] ?? "");
            bool dirOk = _seed["directories"].Any(d => Strip((string)d["id"]) == Strip(dir));
            var user = _seed["users"].FirstOrDefault(u => (string)u["user_name"] == (string)b["user_name"] && (string)u["password"] == (string)b["password"]);
            if (!dirOk || user == null)
                throw new OaError(401, "openaccess.authentication.invalidinternallogin", "Invalid user name or password");
            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = DateTime.UtcNow + SessionLife;
            _log.Write($"OA logged on [{b["user_name"]}] directory [{dir}]");
            return new JObject
            {
                ["session_token"] = token,
                ["token_expiration_time"] = Now(DateTime.UtcNow + SessionLife),
                ["password_expiration_time"] = Now(DateTime.UtcNow.AddDays((int)_seed["password_policy"]["expiration_days"])),
                ["version"] = "1.0",
            };
        }

        private static string Strip(string id) => id != null && id.StartsWith("id") ? id.Substring(2) : id;

        private static JObject Pvm(JObject b) => b["property_value_map"] as JObject ?? b;

        private JObject Add(OaType t, JObject pvm)
        {
            var o = Clean(t, pvm);
            foreach (var d in t.Defaults.Properties().Where(d => OaFilter.IsNull(t.Get(o, d.Name)))) o[d.Name] = d.Value.DeepClone();
            HandOutKeys(t, o);
            if (t.Keys.Length > 0 && t.Keys.All(k => !OaFilter.IsNull(t.Get(o, k))) && Find(t, o) != null)
                throw OaError.Exists($"An object of type {t.Name} with {KeyText(t, o)} already exists");
            t.Items.Add(o);
            _log.Write($"OA added {t.Name} {KeyText(t, o)}");
            SoftwareEvent(t, "Add", null, o);
            return Wrap(t, o);
        }

        private JObject Modify(OaType t, JObject pvm)
        {
            var o = FindOrThrow(t, pvm);
            var old = (JObject)o.DeepClone();
            Clean(t, pvm, o);
            _log.Write($"OA modified {t.Name} {KeyText(t, o)}");
            SoftwareEvent(t, "Modify", old, o);
            return Wrap(t, o);
        }

        private JObject Delete(OaType t, JObject pvm)
        {
            var o = FindOrThrow(t, pvm);
            t.Items.Remove(o);
            _log.Write($"OA deleted {t.Name} {KeyText(t, o)}");
            // A cardholder's badges, and a badge's access level assignments, go with it.
            if (t.Name.Equals("Lnl_Cardholder", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var badge in Type("Lnl_Badge").Items.Where(x => OaFilter.Compare(x["PERSONID"], t.Get(o, "ID")) == 0).ToList())
                    Delete(Type("Lnl_Badge"), badge);
            }
            if (t.Name.Equals("Lnl_Badge", StringComparison.OrdinalIgnoreCase))
                Type("Lnl_AccessLevelAssignment").Items.RemoveAll(a => OaFilter.Compare(a["BadgeKey"], o["BADGEKEY"]) == 0);
            SoftwareEvent(t, "Delete", o, null);
            return new JObject();
        }

        private JObject PrintRequest(HttpContext h)
        {
            // GET and DELETE name the print request by its id in the badge segment of the path.
            var id = (string)h.Request.RouteValues["id"];
            return _printRequests.LastOrDefault(r => (string)r["badge_print_request_id"] == id)
                ?? throw OaError.NotFound($"There is no print request {id}");
        }

        // GET cardholders: cardholders with their badges, access levels, readers, timezones and multimedia nested,
        // as CardholderQueryOptions asks (cardholder/badge/access_level/reader filters, access level, reader and
        // timezone lists with any_of/none_of/all_of/exactly, has_badges/has_photo/has_signature, version 1.3 sum_badge_filter).
        private JToken Cardholders(HttpContext h, JObject b)
        {
            OaType ch = Type("Lnl_Cardholder"), bt = Type("Lnl_Badge"), asg = Type("Lnl_AccessLevelAssignment"), lv = Type("Lnl_AccessLevel"),
                rd = Type("Lnl_Reader"), tz = Type("Lnl_Timezone"), tzi = Type("Lnl_TimezoneInterval"), mm = Type("Lnl_MultimediaObject");
            bool Flag(string n) => string.Equals(Q(h, n), "true", StringComparison.OrdinalIgnoreCase);
            bool? Opt(string n) => Q(h, n) == null ? (bool?)null : Flag(n);
            OaFilter.Pred chF = OaFilter.Parse(Q(h, "cardholder_filter")), bF = OaFilter.Parse(Q(h, "badge_filter")),
                alF = OaFilter.Parse(Q(h, "access_level_filter")), rdF = OaFilter.Parse(Q(h, "reader_filter"));
            bool hasBadgeFilter = !string.IsNullOrWhiteSpace(Q(h, "badge_filter")), v13 = Q(h, "version") == "1.3";

            List<JObject> BadgesOf(JObject c) => bt.Items.Where(x => OaFilter.Compare(x["PERSONID"], c["ID"]) == 0).ToList();
            List<JObject> Assignments(JObject badge) => asg.Items.Where(a => OaFilter.Compare(a["BadgeKey"], badge["BADGEKEY"]) == 0).ToList();
            JObject Level(JToken id) => lv.Items.FirstOrDefault(l => OaFilter.Compare(lv.Get(l, "Id"), id) == 0);
            IEnumerable<JToken> ReadersOf(JToken levelId) => int.TryParse(levelId?.ToString(), out var id) && _levelReaders.TryGetValue(id, out var r) ? r : new JArray();
            JObject Reader(JToken a) => rd.Items.FirstOrDefault(x => OaFilter.Compare(x["ReaderID"], a["reader_id"]) == 0 && OaFilter.Compare(x["PanelID"], a["panel_id"]) == 0);
            JObject Timezone(JToken a) => tz.Items.FirstOrDefault(x => OaFilter.Compare(tz.Get(x, "ID"), a["timezone_id"]) == 0);
            bool ListMatch(string listParam, string typeParam, IEnumerable<string> have)
            {
                var want = Q(h, listParam)?.Trim('[', ']').Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (want == null || want.Count == 0) return true;
                var set = have.ToList();
                switch (Q(h, typeParam) ?? "any_of")
                {
                    case "none_of": return !want.Any(w => set.Contains(w, StringComparer.OrdinalIgnoreCase));
                    case "all_of": return want.All(w => set.Contains(w, StringComparer.OrdinalIgnoreCase));
                    case "exactly": return want.All(w => set.Contains(w, StringComparer.OrdinalIgnoreCase)) && set.All(s => want.Contains(s, StringComparer.OrdinalIgnoreCase));
                    default: return want.Any(w => set.Contains(w, StringComparer.OrdinalIgnoreCase));
                }
            }

            var selected = ch.Items.Where(c =>
            {
                var all = BadgesOf(c);
                var matching = all.Where(x => bF(n => bt.Get(x, n))).ToList();
                bool chMatch = chF(n => ch.Get(c, n));
                bool include = v13 && hasBadgeFilter
                    ? (Flag("sum_badge_filter") ? chMatch || matching.Any() : chMatch && matching.Any())
                    : chMatch;
                var levelIds = all.SelectMany(Assignments).Select(a => a["AccessLevelId"].ToString()).Distinct().ToList();
                var readerAssignments = levelIds.SelectMany(l => ReadersOf(l)).ToList();
                var photos = mm.Items.Where(m => OaFilter.Compare(m["PersonID"], c["ID"]) == 0).ToList();
                return include
                    && (Opt("has_badges") == null || Opt("has_badges") == all.Any())
                    && (Opt("has_photo") == null || Opt("has_photo") == photos.Any(m => (int?)m["Object"] == 1))
                    && (Opt("has_signature") == null || Opt("has_signature") == photos.Any(m => (int?)m["Object"] == 2))
                    && ListMatch("access_level_list", "access_level_search_type", levelIds)
                    && ListMatch("reader_name_list", "reader_name_list_search_type", readerAssignments.Select(Reader).Where(r => r != null).Select(r => (string)r["Name"]))
                    && ListMatch("timezone_name_list", "timezone_name_list_search_type", readerAssignments.Select(Timezone).Where(r => r != null).Select(r => (string)r["Name"]));
            });

            JToken Project(JObject c)
            {
                var o = (JObject)c.DeepClone();
                if (Flag("auto_load_badge"))
                {
                    o["badges"] = new JArray(BadgesOf(c).Where(x => !hasBadgeFilter || bF(n => bt.Get(x, n))).Select(badge =>
                    {
                        var bo = (JObject)badge.DeepClone();
                        if (Flag("auto_load_access_level"))
                        {
                            bo["access_levels"] = new JArray(Assignments(badge).Select(a => (a, l: Level(a["AccessLevelId"])))
                                .Where(x => x.l != null && alF(n => lv.Get(x.l, n))).Select(x =>
                                {
                                    var lo = (JObject)x.l.DeepClone();
                                    lo["Activate"] = x.a["Activate"];
                                    lo["Deactivate"] = x.a["Deactivate"];
                                    lo["reader_assignments"] = new JArray(ReadersOf(x.l["Id"]).Where(ra => Reader(ra) == null || rdF(n => rd.Get(Reader(ra), n))).Select(ra => new JObject
                                    {
                                        ["reader"] = Flag("auto_load_reader") ? Reader(ra)?.DeepClone() : null,
                                        ["timezone"] = Flag("auto_load_timezone") ? Timezone(ra)?.DeepClone() : null,
                                        ["timezone_intervals"] = Flag("auto_load_timezone_interval")
                                            ? new JArray(tzi.Items.Where(i => OaFilter.Compare(i["TimezoneID"], ra["timezone_id"]) == 0).Select(i => i.DeepClone()))
                                            : null,
                                    }));
                                    return lo;
                                }));
                        }
                        return bo;
                    }));
                }
                if (Flag("auto_load_multimedia_object"))
                    o["multimedia_objects"] = new JArray(mm.Items.Where(m => OaFilter.Compare(m["PersonID"], c["ID"]) == 0).Select(m => m.DeepClone()));
                return o;
            }

            // A filter, as on instances, narrows the cardholders further.
            return Page(h, selected, ch.Name, ch.Get, Project);
        }
    }
}
