// Stand-in for the C-CURE 9000 victor web service (http://host/victorWebService/api/...) and its live
// events hub, as 003 GardaVia.CCure calls them.
// Objects sit in memory by server type, seeded from ccure-seed.json; every journal message, action,
// door mode change and personnel/credential change is written to an in-memory journal (read back by
// Journal/LoadHistoricalMessagesBasic) and pushed as a Notification to subscribed live-event clients.
namespace StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.WebUtilities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class CCureApi
    {
        /// <summary>The server of the app mapped last (tests read it and call its hooks).</summary>
        public static CCureServer Current { get; private set; }

        private const string LogOnPage = "<html><head><title>Log On</title></head><body>victor Web Service - Log On</body></html>";

        public static void Map(WebApplication app, StandInLog log)
        {
            var server = Current = new CCureServer(log, Path.Combine(AppContext.BaseDirectory, "ccure-seed.json"));
            server.Hub.Map(app, "/ccure/events");
            app.Map("/victorWebService/api/{**rest}", (HttpContext ctx, string rest) => server.HandleAsync(ctx, rest));
            // Any other path under the site answers with the logon page, as the real site does.
            app.Map("/victorWebService/{**rest}", (string rest) => Results.Text(LogOnPage, "text/html"));
            // Stand-in hooks (not part of C-CURE): a card swipe at a door, and dropping every session.
            app.MapPost("/ccure/standin/swipe", async (HttpContext ctx) =>
            {
                var f = await CCureServer.ReadFields(ctx.Request);
                server.Swipe(long.Parse(f.Get("CardNumber")), long.Parse(f.Get("DoorID")), f.Get("Direction") ?? "InDirection");
                return Results.Text("\"Swipe logged\"", "application/json");
            });
            app.MapPost("/ccure/standin/expire-sessions", () =>
            {
                server.ExpireSessions();
                return Results.Text("\"Sessions expired\"", "application/json");
            });
        }
    }

    /// <summary>Form, JSON-body and query fields of one request, names compared without case; "x" also finds "x[]".</summary>
    public class CCureFields
    {
        private readonly Dictionary<string, List<string>> _d = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public void Add(string key, string value)
        {
            if (!_d.TryGetValue(key, out var l)) _d[key] = l = new List<string>();
            l.Add(value);
        }

        public List<string> All(string key) => _d.TryGetValue(key, out var l) || _d.TryGetValue(key + "[]", out l) ? l : new List<string>();

        public string Get(string key) => All(key).FirstOrDefault();

        public bool Has(string key) => All(key).Count > 0;
    }

    public class CCureServer
    {
        public const string UserName = "admin";
        public const string Password = "admin";
        private const string SO = "SoftwareHouse.NextGen.Common.SecurityObjects.";
        private const string XF = "SoftwareHouse.CrossFire.Common.LogMessageFormats.";
        private const string NG = "SoftwareHouse.NextGen.Common.LogMessageFormats.";

        // A query for a base type also returns rows of these server types.
        private static readonly Dictionary<string, string[]> SubTypes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [SO + "Door"] = new[] { SO + "iStarDoor" },
            [SO + "Controller"] = new[] { SO + "iStarController" },
            [SO + "PersonnelClearancePairBase"] = new[] { SO + "PersonnelClearancePair" },
        };

        private static readonly JObject Operator = new JObject
        {
            ["ObjectID"] = 1, ["GUID"] = "c0c0e000-0000-4000-8000-000000000001", ["Name"] = UserName,
            ["ClassType"] = "SoftwareHouse.CrossFire.Common.Objects.Operator"
        };

        private readonly object _gate = new object();
        private readonly StandInLog _log;
        private readonly SortedDictionary<long, JObject> _objects = new SortedDictionary<long, JObject>();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();   // session id → token
        private readonly List<(JObject Notification, string Summary)> _pending = new List<(JObject, string)>();
        private long _nextId = 5001;
        private long _nextJournalId = 1;

        public SignalR2Hub Hub { get; }
        /// <summary>Stand-in hook: while set, every call but Login answers 401, even on a live session.</summary>
        public bool RefuseAfterLogin { get; set; }
        /// <summary>Journal rows (JournalEvent shape), oldest first.</summary>
        public List<JObject> Journal { get; } = new List<JObject>();

        public CCureServer(StandInLog log, string seedFile)
        {
            _log = log;
            Hub = new SignalR2Hub("LiveEvents", log) { OnInvoke = Invoke };
            var seed = JObject.Parse(File.ReadAllText(seedFile));
            foreach (var type in ((JObject)seed["Objects"]).Properties())
                foreach (JObject row in type.Value)
                {
                    Stamp(row, type.Name);
                    _nextId = Math.Max(_nextId, (long)row["ObjectID"] + 1);
                }
            _log.Write($"CCURE seed: {_objects.Count} objects from {Path.GetFileName(seedFile)}");
            foreach (JObject s in (JArray)seed["Swipes"] ?? new JArray())
                Swipe((long)s["CardNumber"], (long)s["DoorID"], (string)s["Direction"] ?? "InDirection");
        }

        // ---- HTTP ----

        public async Task<IResult> HandleAsync(HttpContext ctx, string rest)
        {
            var path = (rest ?? "").Trim('/');
            var f = await ReadFields(ctx.Request);
            IResult result;
            try
            {
                lock (_gate)
                {
                    if (!path.Equals("Authenticate/Login", StringComparison.OrdinalIgnoreCase) && (RefuseAfterLogin || !SessionOk(ctx.Request)))
                        throw new CCureError(401, "Session is invalid or has expired.");
                    result = Dispatch(ctx.Request.Method, path, f);
                }
            }
            catch (CCureError e)
            {
                _log.Write($"CCURE {path} refused ({e.Status}): {e.Message}");
                result = Results.Text(JsonConvert.SerializeObject(e.Message), "application/json", null, e.Status);
            }
            Flush();
            return result;
        }

        private IResult Dispatch(string method, string path, CCureFields f)
        {
            switch (path.ToLowerInvariant())
            {
                case "authenticate/login": return Login(f);
                case "authenticate/logout":
                    _sessions.Remove(f.Get("session-id") ?? "");
                    return Json(new { Error = (string)null, Response = "Success" });
                case "generic/versions": return Json(new { webServiceVersion = "5.0.4100.4100", appServerVersion = "3.0.1.100" });
                // Keepalive touches no state in this stub, because sessions here never go idle.
                // The real web service uses this call to keep an idle session from expiring.
                case "v2/session/keepalive": return Json("Session kept alive");
                case "objects/getallwithcriteria": return Query(f);
                case "objects/persist": return Persist(f);
                case "objects/update": return Update(f);
                case "objects/delete": return Delete(f);
                case "objects/persisttocontainer": return PersistToContainer(f);
                case "objects/removefromcontainer": return RemoveFromContainer(f);
                case "actions/executeaction": return ExecuteAction(f);
                case "journal/logmessage":
                    Emit(XF + "LogMessage", Need(f, "Message"), "Logged", null, null, new[] { Operator });
                    return Json("Message logged");
                case "journal/loadhistoricalmessagesbasic": return Historic(f);
                case "v2/events/persisteventlogmessage":
                    Emit(XF + "EventAssessMessage", Need(f, "logMessage"), "Logged", null, null, new[] { Operator },
                        new XElement("EventID", f.Get("eventID")), new XElement("EventName", f.Get("eventName")), new XElement("AppName", f.Get("appName")));
                    return Json("Success");
                default: throw new CCureError(404, $"No such method {method} {path}");
            }
        }

        public static async Task<CCureFields> ReadFields(HttpRequest req)
        {
            var f = new CCureFields();
            foreach (var q in req.Query) foreach (var v in q.Value) f.Add(q.Key, v);
            if (req.Headers.TryGetValue("session-id", out var sid)) f.Add("session-id", sid.ToString());
            string body;
            using (var sr = new StreamReader(req.Body)) body = (await sr.ReadToEndAsync()).Trim();
            if (body.StartsWith("{") || body.StartsWith("[") || body.StartsWith("\""))
            {
                try { Flatten(JToken.Parse(body), null, f); } catch (JsonException) { }
            }
            else if (body.Length > 0)
                foreach (var kv in QueryHelpers.ParseQuery(body)) foreach (var v in kv.Value) f.Add(kv.Key, v);
            return f;
        }

        // JSON bodies are read with the keys a form post would have: {"A":[1,2],"C":[{"T":"x"}]} → A[]=1, A[]=2, C[0][T]=x.
        private static void Flatten(JToken t, string key, CCureFields f)
        {
            if (t is JObject o)
                foreach (var p in o.Properties()) Flatten(p.Value, key == null ? p.Name : key + "[" + p.Name + "]", f);
            else if (t is JArray a)
                for (int i = 0; i < a.Count; i++) Flatten(a[i], a[i] is JValue ? key + "[]" : key + "[" + i + "]", f);
            else if (key != null)
                f.Add(key, t.Type == JTokenType.Null ? null : t.Type == JTokenType.Date ? ((DateTime)t).ToString("O") : (string)t);
        }

        private bool SessionOk(HttpRequest req)
        {
            string sid = req.Headers["session-id"], token = req.Query["token"];
            // In this stub a session ends only at logout or through ExpireSessions, never through
            // idle time, unlike the real service.
            return !string.IsNullOrEmpty(sid) && _sessions.TryGetValue(sid, out var t) && t == token;
        }

        public void ExpireSessions()
        {
            lock (_gate) _sessions.Clear();
            _log.Write("CCURE all sessions expired");
        }

        private IResult Login(CCureFields f)
        {
            // Only the fixed admin/admin pair is accepted here. The real web service checks the
            // user name and password against the operator accounts on its server.
            if (f.Get("UserName") != UserName || f.Get("Password") != Password)
                throw new CCureError(401, "Invalid user name or password.");
            var sid = Guid.NewGuid().ToString();
            var token = Guid.NewGuid().ToString("N");
            _sessions[sid] = token;
            _log.Write($"CCURE login {UserName} ({f.Get("ClientName")}) session {sid}");
            return Json(new { SessionId = sid, Token = token });
        }

        // ---- objects ----

        private IResult Query(CCureFields f)
        {
            var types = TypesOf(ResolveType(Need(f, "TypeFullName")));
            Func<JObject, bool> where;
            try { where = OaFilter.ParseWhere(f.Get("WhereClause")); }
            catch (FormatException e) { throw new CCureError(400, "Invalid WhereClause: " + e.Message); }
            var rows = _objects.Values.Where(o => types.Contains((string)o["ClassType"]) && where(o)).ToList();
            if (string.Equals(f.Get("CountOnly"), "true", StringComparison.OrdinalIgnoreCase)) return Json(rows.Count);
            int size = int.TryParse(f.Get("PageSize"), out var s) && s > 0 ? s : int.MaxValue;
            int page = int.TryParse(f.Get("PageNumber"), out var p) && p > 0 ? p : 1;
            var props = f.Get("PropertyList")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var result = rows.Skip((int)Math.Min(int.MaxValue, (long)(page - 1) * size)).Take(size)
                .Select(r => props == null ? (JObject)r.DeepClone() : new JObject(props.Select(n => r.Property(n, StringComparison.OrdinalIgnoreCase)).Where(x => x != null)));
            return Json(new JArray(result));
        }

        private IResult Persist(CCureFields f)
        {
            var row = NewObject(ResolveType(f.Get("Type") ?? Need(f, "TypeName")), Pairs(f, "PropertyNames", "PropertyValues"));
            Changed(row, "Added");
            return Json($"Persist Object succeeded.The objectID of the parent is: '{row["ObjectID"]}'");
        }

        private IResult Update(CCureFields f)
        {
            var row = Find(Need(f, "ObjectID"), "Update");
            foreach (var (n, v) in Pairs(f, "PropertyNames", "PropertyValues")) Set(row, n, v);
            row["LastModifiedTime"] = Now();
            Changed(row, "Modified");
            return Json("Update Object succeeded");
        }

        private IResult Delete(CCureFields f)
        {
            var row = Find(Need(f, "id"), "Delete");
            if (!TypesOf(ResolveType(Need(f, "type"))).Contains((string)row["ClassType"]))
                throw new CCureError(404, $"Delete failed: object {row["ObjectID"]} is a {row["ClassType"]}");
            long id = (long)row["ObjectID"];
            // Deleting a container deletes what it holds (credentials, clearance pairs, images).
            foreach (var child in _objects.Values.Where(o => Long(o["PersonnelID"]) == id || Long(o["ParentID"]) == id).ToList())
                _objects.Remove((long)child["ObjectID"]);
            _objects.Remove(id);
            Changed(row, "Deleted");
            return Json("Delete Object succeeded");
        }

        // Two form shapes: ParentObjectType/ParentObjectId/ChildType/PropertyNames[]/PropertyValues[], or
        // Type/ID/Children[i][Type]/Children[i][PropertyNames][]/Children[i][PropertyValues][].
        private IResult PersistToContainer(CCureFields f)
        {
            var children = new List<(string Type, List<(string, string)> Pairs)>();
            string parentType, parentId;
            if (f.Has("ParentObjectId"))
            {
                parentType = f.Get("ParentObjectType");
                parentId = f.Get("ParentObjectId");
                children.Add((Need(f, "ChildType"), Pairs(f, "PropertyNames", "PropertyValues")));
            }
            else
            {
                parentType = f.Get("Type");
                parentId = Need(f, "ID");
                for (int i = 0; f.Has($"Children[{i}][Type]"); i++)
                    children.Add((f.Get($"Children[{i}][Type]"), Pairs(f, $"Children[{i}][PropertyNames]", $"Children[{i}][PropertyValues]")));
            }
            var parent = Find(parentId, "PersistToContainer");
            if (parentType != null && !TypesOf(ResolveType(parentType)).Contains((string)parent["ClassType"]))
                throw new CCureError(400, $"PersistToContainer failed: object {parentId} is not a {parentType}");
            if (children.Count == 0) throw new CCureError(400, "PersistToContainer failed: no child given");
            var ids = new List<string>();
            foreach (var (type, pairs) in children)
            {
                var childType = ResolveType(type);
                var link = childType.EndsWith(".Credential") || childType.EndsWith(".PersonnelClearancePair") ? "PersonnelID" : "ParentID";
                if (!pairs.Any(p => p.Item1.Equals(link, StringComparison.OrdinalIgnoreCase))) pairs.Add((link, parentId));
                if (link == "ParentID") pairs.Add(("ParentClassType", (string)parent["ClassType"]));
                foreach (var (name, value) in pairs.Where(p => childType.EndsWith(".PersonnelClearancePair") && p.Item1.EndsWith("DateTime", StringComparison.OrdinalIgnoreCase)))
                    if (!DateTime.TryParseExact(value, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        throw new CCureError(400, $"PersistToContainer failed: {name} '{value}' is not MM/dd/yyyy HH:mm:ss");
                var child = NewObject(childType, pairs);
                ids.Add((string)child["ObjectID"]);
                if (childType.EndsWith(".Credential")) Changed(child, "Added");
            }
            parent["LastModifiedTime"] = Now();
            Changed(parent, "Modified");
            return Json($"Persist to container succeeded. The objectID of the child is: '{string.Join(",", ids)}'");
        }

        private IResult RemoveFromContainer(CCureFields f)
        {
            var parent = Find(Need(f, "ID"), "RemoveFromContainer");
            for (int i = 0; f.Has($"Children[{i}][ID]"); i++)
            {
                var child = Find(f.Get($"Children[{i}][ID]"), "RemoveFromContainer");
                var type = f.Get($"Children[{i}][Type]");
                if (type != null && !TypesOf(ResolveType(type)).Contains((string)child["ClassType"]))
                    throw new CCureError(400, $"RemoveFromContainer failed: object {child["ObjectID"]} is not a {type}");
                _objects.Remove((long)child["ObjectID"]);
                if (((string)child["ClassType"]).EndsWith(".Credential")) Changed(child, "Deleted");
            }
            parent["LastModifiedTime"] = Now();
            Changed(parent, "Modified");
            return Json("Remove from container succeeded");
        }

        // ---- actions and journal ----

        private IResult ExecuteAction(CCureFields f)
        {
            var action = Need(f, "actionTypeFullName");
            var name = action.Substring(action.LastIndexOf('.') + 1);
            var props = Pairs(f, "PropertyNames", "PropertyValues").GroupBy(p => p.Item1, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.OrdinalIgnoreCase);
            var target = Find(props.GetValueOrDefault("TargetID"), "ExecuteAction");
            var source = f.Get("SourceName");
            if (props.TryGetValue("TargetType", out var targetType) && !TypesOf(targetType).Contains((string)target["ClassType"]))
                throw new CCureError(400, $"ExecuteAction failed: object {target["ObjectID"]} is a {target["ClassType"]}, not a {targetType}");
            foreach (var time in new[] { "StartTime", "EndTime" })
                if (props.TryGetValue(time, out var t) && !DateTime.TryParseExact(t, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw new CCureError(400, $"ExecuteAction failed: {time} '{t}' is not MM/dd/yyyy HH:mm:ss");
            bool isDoor = ((string)target["ClassType"]).EndsWith("Door");
            if (isDoor && (name.Equals("UnLockDoor", StringComparison.OrdinalIgnoreCase) || name.Equals("LockDoor", StringComparison.OrdinalIgnoreCase)))
            {
                // Door mode change: the door keeps its mode (ModeStatus as CCureReaderModes: 1 Unlocked, 2 Locked);
                // StateCode carries the DoorAccessModes name.
                target["ModeStatus"] = name.StartsWith("Un", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                target["LastModifiedTime"] = Now();
                Emit(XF + "ObjectChangedState", $"{target["Name"]} changed to {DoorMode(target)} by {name} from {source}", DoorMode(target), target, null, new[] { target });
            }
            else
                Emit(XF + "ManualActionActivity", $"{name} on {target["Name"]} from {source}", isDoor ? DoorMode(target) : name, target, null, new[] { target });
            return Json("ExecuteAction succeeded");
        }

        private static string DoorMode(JObject door) => Long(door["ModeStatus"]) == 1 ? "Unlocked" : "Locked";

        private IResult Historic(CCureFields f)
        {
            var types = (f.Get("MessageType") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var from = ParseUtc(f.Get("fromDate")) ?? DateTime.MinValue;
            var to = ParseUtc(f.Get("toDate")) ?? DateTime.MaxValue;
            var objType = f.Get("ObjectType");
            var rows = Journal.Where(j =>
                (types.Length == 0 || types.Contains((string)j["MessageType"], StringComparer.OrdinalIgnoreCase))
                && (DateTime)j["MessageUTC"] >= from && (DateTime)j["MessageUTC"] <= to
                && (string.IsNullOrEmpty(objType) || new[] { (string)j["PrimaryObjectType"], (string)j["SecondaryObjectType"] }.Any(t => t != null && (t == objType || t.EndsWith("." + objType)))))
                .ToList();
            int size = int.TryParse(f.Get("PageSize"), out var s) && s > 0 ? s : int.MaxValue;
            int page = int.TryParse(f.Get("PageNumber"), out var p) && p > 0 ? p : 1;
            var result = new JArray(rows.Skip((int)Math.Min(int.MaxValue, (long)(page - 1) * size)).Take(size).Select(r =>
            {
                var c = (JObject)r.DeepClone();
                c["_TOTALROWS_"] = rows.Count;
                return c;
            }));
            return Json(result);
        }

        private static DateTime? ParseUtc(string s) =>
            DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

        /// <summary>A card swipe at a door (stand-in hook): a CardAdmitted or CardRejected journal row and live event.</summary>
        public void Swipe(long cardNumber, long doorId, string direction = "InDirection")
        {
            lock (_gate)
            {
                var door = Find(doorId.ToString(), "Swipe");
                var card = _objects.Values.FirstOrDefault(o => ((string)o["ClassType"]).EndsWith(".Credential") && Long(o["CardNumber"]) == cardNumber);
                var person = card == null ? null : _objects.GetValueOrDefault(Long(card["PersonnelID"]) ?? 0);
                string reject = card == null ? "UnknownCard" : new[] { "Disabled", "Lost", "Stolen" }.FirstOrDefault(n => Flag(card[n]));
                Emit(NG + (reject == null ? "CardAdmitted" : "CardRejected"),
                    $"{(reject == null ? "Admitted" : "Rejected")} '{(string)person?["Name"] ?? "unknown"}' (card {cardNumber}) at {door["Name"]} ({direction})",
                    reject == null ? "Admit" : "Reject", person, door, person == null ? new[] { door } : new[] { door, person },
                    new XElement("Direction", direction), new XElement("CHUID", new XElement("Card", cardNumber)),
                    reject == null ? new XElement("AdmitCode", "Admit") : new XElement("RejectCode", reject));
            }
            Flush();
        }

        private void Changed(JObject row, string how)
        {
            var type = (string)row["ClassType"];
            if (type.EndsWith(".Personnel") || type.EndsWith(".Credential"))
                Emit(XF + "OperatorActivity", $"{type.Substring(type.LastIndexOf('.') + 1)} {row["Name"]} {how.ToLowerInvariant()} by {UserName}", how, row, null, new[] { row });
        }

        /// <summary>Writes a journal row and queues its live Notification (XmlMessage read by the 003 XML message classes).</summary>
        private void Emit(string format, string text, string state, JObject primary, JObject secondary, JObject[] objects, params XElement[] extra)
        {
            var now = DateTime.UtcNow;
            var incident = Guid.NewGuid().ToString();
            var shortType = format.Substring(format.LastIndexOf('.') + 1);
            var xml = new XElement("LogMessage", new XAttribute("ft", shortType), new XElement("Message", text));
            if (primary != null) xml.Add(new XElement("ObjectType", (string)primary["ClassType"]));
            if (state != null) xml.Add(new XElement("StateCode", state));
            if (primary != null) xml.Add(new XElement("PrimaryObjectName", (string)primary["Name"]));
            if (secondary != null) xml.Add(new XElement("SecondaryObjectName", (string)secondary["Name"]));
            xml.Add(extra);
            var xmlText = xml.ToString(SaveOptions.DisableFormatting);
            Journal.Add(new JObject
            {
                ["ObjectID"] = _nextJournalId++, ["GUID"] = incident, ["IncidentGUID"] = incident,
                ["MessageType"] = format, ["MessageUTC"] = now, ["ServerUTC"] = now, ["ServerName"] = "STANDIN",
                ["MessageLocaleOffset"] = (long)-TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes,
                ["ServerLocaleOffset"] = (long)-TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes,
                ["PrimaryObjectName"] = (string)primary?["Name"], ["PrimaryObjectType"] = (string)primary?["ClassType"], ["PrimaryObjectIdentity"] = (string)primary?["GUID"],
                ["SecondaryObjectName"] = (string)secondary?["Name"], ["SecondaryObjectType"] = (string)secondary?["ClassType"], ["SecondaryObjectIdentity"] = (string)secondary?["GUID"],
                ["XmlMessage"] = xmlText, ["MessageText"] = text, ["PartitionID"] = 1,
            });
            var n = new JObject
            {
                ["_actionType"] = 0, ["XmlMessage"] = xmlText, ["IncidentGuid"] = incident, ["MessageType"] = shortType,
                ["MessageObjects"] = new JArray(objects.Select(o => o.DeepClone())), ["TimeStamp"] = now, ["AdditionalInfo"] = null,
            };
            _pending.Add((n, $"{shortType} '{text}'" + (state != null ? $" [{state}]" : "")));
        }

        // Pushes the queued notifications to subscribed clients, outside the store lock.
        private void Flush()
        {
            List<(JObject Notification, string Summary)> batch;
            lock (_gate)
            {
                batch = _pending.ToList();
                _pending.Clear();
            }
            foreach (var (n, summary) in batch)
            {
                var clients = Hub.Clients.Where(c => c.Items.ContainsKey("subscribed")).ToList();
                foreach (var c in clients) Hub.Send(c, "OnNotification", n);
                _log.Write($"CCURE event {summary} pushed to {clients.Count} client(s)");
            }
        }

        private object Invoke(HubClient client, string method, JToken[] args)
        {
            if (!method.Equals("Subscribe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unknown hub method " + method);
            bool ok = args.Length >= 2 && (string)args[0] == UserName && (string)args[1] == Password;
            if (ok) client.Items["subscribed"] = true;
            else client.Items.TryRemove("subscribed", out _);
            _log.Write($"CCURE live events Subscribe by '{(args.Length > 0 ? (string)args[0] : null)}' {(ok ? "accepted" : "refused")} ({client.ConnectionId})");
            return ok;
        }

        // ---- store helpers ----

        private JObject NewObject(string type, List<(string, string)> pairs)
        {
            var row = new JObject();
            foreach (var (n, v) in pairs) Set(row, n, v);
            row.Remove("ObjectID");
            if (type.EndsWith(".Personnel") && string.IsNullOrEmpty((string)row["Name"]))
                row["Name"] = $"{row["LastName"]}, {row["FirstName"]}";
            if (type.EndsWith(".Credential"))
            {
                // The server fills the validity window when the client leaves it out.
                if (row["ActivationDateTime"] == null) row["ActivationDateTime"] = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss");
                if (row["ExpirationDateTime"] == null) row["ExpirationDateTime"] = "2099-12-31T23:59:59";
                if (string.IsNullOrEmpty((string)row["Name"])) row["Name"] = (string)row["CardNumber"];
            }
            Stamp(row, type);
            _log.Write($"CCURE added {type} {row["ObjectID"]} '{row["Name"]}'");
            return row;
        }

        // Gives a row its key fields and stores it: ObjectID (seed's or next), GUID, ClassType, *id.
        private void Stamp(JObject row, string type)
        {
            long id = Long(row["ObjectID"]) ?? _nextId++;
            string guid = (string)row["GUID"] ?? (id < 5000 ? $"c0c0e000-0000-4000-8000-{id:D12}" : Guid.NewGuid().ToString());
            row["ObjectID"] = id;
            row["GUID"] = guid;
            row["ClassType"] = type;
            if (row["Name"] == null) row["Name"] = $"{type.Substring(type.LastIndexOf('.') + 1)} {id}";
            if (row["LastModifiedTime"] == null) row["LastModifiedTime"] = Now();
            row["*id"] = new JObject { ["_values"] = new JArray(id.ToString()), ["_objectTypeName"] = type, ["_appServer"] = "STANDIN", ["Guid"] = guid };
            _objects[id] = row;
        }

        private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        // Form values are text; they are kept as JSON numbers, booleans, ISO dates or text, empty as null.
        private static void Set(JObject row, string name, string value)
        {
            JToken v;
            if (string.IsNullOrEmpty(value)) v = JValue.CreateNull();
            else if (bool.TryParse(value, out var b)) v = b;
            else if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l) && l.ToString(CultureInfo.InvariantCulture) == value) v = l;
            else if (DateTime.TryParseExact(value, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) v = d.ToString("yyyy-MM-ddTHH:mm:ss");
            else v = value;
            var p = row.Property(name, StringComparison.OrdinalIgnoreCase);
            if (p != null) p.Value = v;
            else row[name] = v;
        }

        private static long? Long(JToken t) =>
            t is JValue v && long.TryParse(Convert.ToString(v.Value, CultureInfo.InvariantCulture), out var l) ? l : null;

        private static bool Flag(JToken t) => t != null && t.Type == JTokenType.Boolean && (bool)t;

        private JObject Find(string id, string what) =>
            long.TryParse(id, out var l) && _objects.TryGetValue(l, out var row) ? row : throw new CCureError(404, $"{what} failed: no object with ObjectID '{id}'");

        private static List<(string, string)> Pairs(CCureFields f, string names, string values)
        {
            var n = f.All(names);
            var v = f.All(values);
            if (n.Count != v.Count) throw new CCureError(400, $"Request failed: {n.Count} property names but {v.Count} values");
            return n.Zip(v, (a, b) => (a, b)).ToList();
        }

        private static string Need(CCureFields f, string name) => f.Get(name) ?? throw new CCureError(400, $"Request failed: {name} is missing");

        // A full type name stays as it is; a short one ("Personnel") is matched against the known types.
        private string ResolveType(string name)
        {
            if (name.Contains('.')) return name;
            return _objects.Values.Select(o => (string)o["ClassType"]).Concat(SubTypes.Keys)
                .FirstOrDefault(t => t.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)) ?? SO + name;
        }

        private static HashSet<string> TypesOf(string type) =>
            new HashSet<string>(new[] { type }.Concat(SubTypes.GetValueOrDefault(type) ?? new string[0]), StringComparer.OrdinalIgnoreCase);

        private static IResult Json(object o) => Results.Text(JsonConvert.SerializeObject(o), "application/json");

        private class CCureError : Exception
        {
            public int Status { get; }
            public CCureError(int status, string message) : base(message) { Status = status; }
        }
    }
}
