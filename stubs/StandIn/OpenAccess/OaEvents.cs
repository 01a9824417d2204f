// Stand-in for the OpenAccess server's device commands (execute_method), its event log (logged_events,
// Lnl_LoggedEvent) and its event bridge: event_subscriptions and the SignalR 2 hub "Outbound", which pushes
// OnBusinessEventReceived(dict) to each connection whose subscription filter matches the event.
namespace StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class OaServer
    {
        private class Sub
        {
            public int Id;
            public JObject Request;
            public OaFilter.Pred Filter;
            public bool Durable => (bool?)Request["is_durable"] == true;
            public readonly Queue<JObject> Pending = new Queue<JObject>();   // durable: events while no connection listens

            public JObject Json()
            {
                return new JObject
                {
                    ["id"] = Id, ["description"] = Request["description"], ["filter"] = Request["filter"], ["is_durable"] = Durable,
                };
            }
        }

        private readonly Dictionary<int, Sub> _subscriptions = new Dictionary<int, Sub>();
        private readonly List<JObject> _loggedEvents = new List<JObject>();
        private readonly Dictionary<string, JObject> _devices = new Dictionary<string, JObject>();
        private SignalR2Hub _hub;
        private int _nextSub = 1, _serial = 1000;

        /// <summary>Reader mode (ReaderAccessMode value) → event subtype of the reader mode change (event type 4).</summary>
        public static readonly Dictionary<int, int> ReaderModeSubtypes = new Dictionary<int, int>
        {
            { 0, 198 }, { 1, 199 }, { 2, 200 }, { 3, 201 }, { 4, 202 }, { 5, 214 }, { 6, 215 },
        };

        private static readonly string[] ModeNames = { "Locked", "Card Only", "Card or Pin", "Card and Pin", "Unlocked", "Facility Code Only", "Cypher Lock", "Automatic" };

        private void MapEventBridge(WebApplication app)
        {
            _hub = new SignalR2Hub("Outbound", _log);
            _hub.OnConnected = c =>
            {
                lock (_sync)
                {
                    LogGatewayHeaders($"OA event bridge connect {c.ConnectionId}", c.Headers);
                    if (int.TryParse(c.Tag, out var id) && _subscriptions.ContainsKey(id)) c.Items["sub"] = id;
                }
            };
            _hub.OnInvoke = (c, method, args) => { lock (_sync) { return Invoke(c, method, args); } };
            _hub.Map(app, OpenAccessApi.Prefix + "eventbridge");
            // A hook that exists only in this stub, with no counterpart on the real server: it
            // drops every open event-bridge connection at once.
            Route(app, "POST", "standin/drop_event_connections", 0, (h, b) =>
            {
                foreach (var c in _hub.Clients.ToList()) _hub.Drop(c);
                return new JObject();
            });
            // Also a hook found only in this stub: it stores a delay, in seconds, under the named
            // hub method; the real server takes no such request.
            Route(app, "POST", "standin/event_bridge_delay", 0, (h, b) =>
            {
                _hub.Delays[(string)b["method"]] = TimeSpan.FromSeconds((double)b["seconds"]);
                return new JObject();
            });
        }

        private object Invoke(HubClient c, string method, JToken[] args)
        {
            switch (method.ToLowerInvariant())
            {
                case "modifysubscription":
                {
                    CheckConnectionInfo(args.ElementAtOrDefault(0) as JObject);
                    var id = (int?)(args.ElementAtOrDefault(1) as JObject)?.GetValue("id", StringComparison.OrdinalIgnoreCase)
                        ?? (int.TryParse(c.Tag, out var t) ? t : throw new InvalidOperationException("openaccess.general.objectnotfound: no subscription given"));
                    if (!_subscriptions.TryGetValue(id, out var sub))
                        throw new InvalidOperationException($"openaccess.general.objectnotfound: There is no object with id {id}");
                    c.Items["sub"] = id;
                    _log.Write($"OA event bridge: connection {c.ConnectionId} listens to subscription {id} [{sub.Request["filter"]}]");
                    while (sub.Pending.Count > 0) _hub.Send(c, "OnBusinessEventReceived", sub.Pending.Dequeue());
                    return sub.Json();
                }
                case "connectionheartbeat":
                    CheckConnectionInfo(args.ElementAtOrDefault(0) as JObject);
                    return null;
                case "stopsubscription":
                    c.Items.TryRemove("sub", out _);
                    _log.Write($"OA event bridge: connection {c.ConnectionId} stopped its subscription");
                    return null;
            }
            throw new InvalidOperationException($"Hub method {method} is not known");
        }

        // The connection info names the session and application; a value given must be valid.
        private void CheckConnectionInfo(JObject info)
        {
            string Field(params string[] names) => names.Select(n => (string)info?.GetValue(n, StringComparison.OrdinalIgnoreCase)).FirstOrDefault(v => v != null);
            var app = Field("ApplicationId", "application_id");
            if (app != null && !_seed["application_ids"].Values<string>().Contains(app))
                throw new InvalidOperationException("openaccess.general.invalidapplicationid: The application id is not valid");
            var token = Field("SessionToken", "session_token");
            if (token != null)
            {
                try { CheckSession(token); }
                catch (OaError e) { throw new InvalidOperationException($"{e.Code}: {e.Message}"); }
            }
        }

        private JObject AddSubscription(JObject b)
        {
            OaFilter.Pred filter;
            try { filter = OaFilter.Parse((string)b["filter"]); }
            catch (FormatException e) { throw OaError.Bad("openaccess.eventsubscription.invalidfilter", e.Message); }
            var sub = new Sub { Id = _nextSub++, Request = b, Filter = filter };
            _subscriptions[sub.Id] = sub;
            _log.Write($"OA event subscription {sub.Id} added, durable {sub.Durable}, filter [{b["filter"]}]");
            return sub.Json();
        }

        private Sub Subscription(HttpContext h)
        {
            var id = (string)h.Request.RouteValues["id"];
            return int.TryParse(id, out var n) && _subscriptions.TryGetValue(n, out var s) ? s : throw OaError.NotFound($"There is no object with id {id}");
        }

        /// <summary>Pushes the event to the connections of every subscription whose filter matches; one log line.</summary>
        private void Push(JObject ev)
        {
            var to = new List<string>();
            foreach (var sub in _subscriptions.Values.Where(s => s.Filter(n => ev.GetValue(n, StringComparison.OrdinalIgnoreCase))))
            {
                var clients = _hub.Clients.Where(c => c.Items.TryGetValue("sub", out var id) && (int)id == sub.Id).ToList();
                foreach (var c in clients) _hub.Send(c, "OnBusinessEventReceived", ev);
                if (clients.Count == 0 && sub.Durable && sub.Pending.Count < 1000) sub.Pending.Enqueue(ev);
                to.Add(clients.Count > 0 ? $"{sub.Id}" : sub.Durable ? $"{sub.Id}(queued)" : $"{sub.Id}(no connection)");
            }
            var what = (string)ev["business_event_class"] == "software_event"
                ? $"{ev["software_event_object_type"]} {ev["software_event_operation_type"]} {ev["object_id"]}"
                : $"'{ev["alarm_name"]}' [{ev["event_type"]}/{ev["event_subtype"]}] panel {ev["controller_id"]} device {ev["device_id"]} source '{ev["event_source_name"]}' text '{ev["associated_text"]}'";
            _log.Write($"OA event {ev["business_event_class"]} {what} -> subscriptions [{string.Join(",", to)}]");
        }

        private void SoftwareEvent(OaType t, string operation, JObject old, JObject now)
        {
            if (t.Event == null) return;
            var ev = new JObject
            {
                ["business_event_class"] = "software_event",
                ["software_event_object_type"] = t.Event,
                ["software_event_operation_type"] = operation,
                ["object_id"] = t.Get(now ?? old, t.Keys[0])?.ToString(),
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["version"] = "1.0",
            };
            foreach (var p in now?.Properties() ?? Enumerable.Empty<JProperty>()) ev["new_" + p.Name] = p.Value.DeepClone();
            foreach (var p in old?.Properties() ?? Enumerable.Empty<JProperty>()) ev["old_" + p.Name] = p.Value.DeepClone();
            Push(ev);
        }

        /// <summary>Completes, logs (logged_events and Lnl_LoggedEvent) and pushes a hardware event.</summary>
        private JObject HardwareEvent(JObject ev)
        {
            var e = new JObject
            {
                ["business_event_class"] = "hardware_event", ["version"] = "1.0", ["event_type"] = 0, ["event_subtype"] = 0,
                ["controller_id"] = 0, ["device_id"] = 0, ["subdevice_id"] = 0, ["segment_id"] = -1,
                ["serial_number"] = ++_serial, ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            e.Merge(ev);
            var time = DateTimeOffset.FromUnixTimeMilliseconds((long)e["timestamp"]).LocalDateTime;
            bool generic = string.Equals((string)e["alarm_name"], "Generic Event", StringComparison.OrdinalIgnoreCase);
            var text = generic && !string.IsNullOrEmpty((string)e["associated_text"]) ? (string)e["associated_text"] : (string)e["alarm_name"];
            _loggedEvents.Add(new JObject
            {
                ["serial_number"] = e["serial_number"], ["timestamp"] = Now(time), ["event_type"] = e["event_type"], ["event_subtype"] = e["event_subtype"],
                ["controller_id"] = e["controller_id"], ["controller_name"] = e["controller_name"], ["device_id"] = e["device_id"],
                ["device_name"] = e["device_name"], ["subdevice_id"] = e["subdevice_id"], ["description"] = e["alarm_name"],
                ["event_text"] = text, ["event_source_name"] = e["event_source_name"], ["cardholder_key"] = e["cardholder_key"] ?? 0,
                ["badge_id"] = e["badge_id"] ?? 0, ["access_result"] = e["access_result"] ?? 0,
            });
            Type("Lnl_LoggedEvent").Items.Add(new JObject
            {
                ["Id"] = e["serial_number"], ["SerialNumber"] = e["serial_number"], ["Time"] = Now(time), ["PanelId"] = e["controller_id"],
                ["DeviceId"] = e["device_id"], ["SecondaryDeviceId"] = e["subdevice_id"], ["Description"] = e["alarm_name"], ["EventText"] = text,
                ["Type"] = e["event_type"], ["SubType"] = e["event_subtype"], ["PersonId"] = e["cardholder_key"] ?? 0,
                ["CardNumber"] = e["badge_id"] ?? 0, ["AccessResult"] = e["access_result"] ?? 0, ["SegmentId"] = -1,
            });
            Push(e);
            return e;
        }

        private JObject DeviceEvent(int type, int subtype, string alarm, JObject panel, JObject device = null, int subdevice = 0)
        {
            return HardwareEvent(new JObject
            {
                ["event_type"] = type, ["event_subtype"] = subtype, ["alarm_name"] = alarm,
                ["controller_id"] = panel?["ID"] ?? device?.GetValue("PanelID", StringComparison.OrdinalIgnoreCase) ?? 0, ["controller_name"] = panel?["Name"],
                ["device_id"] = device?.GetValue("ReaderID", StringComparison.OrdinalIgnoreCase) ?? device?.GetValue("OutputID", StringComparison.OrdinalIgnoreCase)
                    ?? device?.GetValue("InputID", StringComparison.OrdinalIgnoreCase) ?? 0,
                ["device_name"] = device?["Name"], ["subdevice_id"] = subdevice,
            });
        }

        /// <summary>A device's kept state (Mode, Status), starting from the defaults given.</summary>
        private JObject Device(OaType t, JObject o, int mode, int status)
        {
            var key = t.Name.ToLowerInvariant() + "|" + OaServer.KeyText(t, o);
            if (!_devices.TryGetValue(key, out var d)) _devices[key] = d = new JObject { ["Mode"] = mode, ["Status"] = status };
            return d;
        }

        // POST execute_method: {method_name, type_name, property_value_map, in_parameter_value_map} →
        // {out_parameter_value_map: {Status | Mode}}.
        private JObject Execute(JObject b)
        {
            string method = (string)b["method_name"] ?? "", typeName = (string)b["type_name"] ?? "";
            var pvm = b["property_value_map"] as JObject ?? new JObject();
            var inp = b["in_parameter_value_map"] as JObject ?? new JObject();
            var output = new JObject();
            var m = method.ToLowerInvariant();
            var tn = typeName.ToLowerInvariant();
            JObject Panel(JToken id) => Type("Lnl_Panel").Items.FirstOrDefault(p => OaFilter.Compare(p["ID"], id) == 0);
            _log.Write($"OA execute {typeName}.{method} {pvm.ToString(Formatting.None)} {inp.ToString(Formatting.None)}");

            if (tn == "lnl_reader")
            {
                var t = Type("Lnl_Reader");
                var r = FindOrThrow(t, pvm);
                var d = Device(t, r, 1, 1);
                var panel = Panel(r["PanelID"]);
                switch (m)
                {
                    case "setmode":
                        int mode = int.Parse((string)inp["Mode"]);
                        d["Mode"] = mode;
                        if (ReaderModeSubtypes.TryGetValue(mode, out var sub)) DeviceEvent(4, sub, "Reader Mode " + ModeNames[mode], panel, r);
                        break;
                    case "getmode": output["Mode"] = d["Mode"]; break;
                    case "gethardwarestatus": output["Status"] = d["Status"]; break;
                    case "opendoor": DeviceEvent(4, 20, "Open Door Command Issued", panel, r); break;
                    case "setbiometricverifymode": Bit(d, 2048, (string)inp["Value"]); break;
                    case "setfirstcardunlockmode": Bit(d, 1048576, (string)inp["Value"]); break;
                    default: throw UnknownMethod(typeName, method);
                }
            }
            else if (tn == "lnl_panel")
            {
                var t = Type("Lnl_Panel");
                var p = FindOrThrow(t, pvm);
                var d = Device(t, p, 0, (bool?)p["IsOnline"] == false ? 0 : 1);
                switch (m)
                {
                    case "gethardwarestatus": output["Status"] = d["Status"]; break;
                    // The panel's communication status comes back as a status change event (online 76, offline 77).
                    case "updatehardwarestatus": DeviceEvent(4, (int)d["Status"] == 0 ? 77 : 76, (int)d["Status"] == 0 ? "Communications Lost" : "Communications Restored", p); break;
                    // These four panel commands are accepted and do nothing in this stub, whereas
                    // the real server carries them out on the panel.
                    case "downloaddatabase": case "downloadfirmware": case "setclock": case "resetuselimit": break;
                    default: throw UnknownMethod(typeName, method);
                }
            }
            else if (tn.StartsWith("lnl_") && (tn.Contains("output") || tn.Contains("input")))
            {
                var t = Type(typeName);
                var o = FindOrThrow(t, pvm, partial: true);
                var d = Device(t, o, 0, 0);
                var panel = Panel(o["PanelID"]);
                switch (m)
                {
                    case "activate": d["Status"] = 1; DeviceEvent(4, 80, "Output Activated", panel, o); break;
                    case "deactivate": d["Status"] = 0; DeviceEvent(4, 81, "Output Deactivated", panel, o); break;
                    case "pulse": DeviceEvent(4, 82, "Output Pulsed", panel, o); break;
                    case "mask": d["Status"] = 256; DeviceEvent(4, 90, "Input Masked", panel, o); break;
                    case "unmask": d["Status"] = 0; DeviceEvent(4, 91, "Input Unmasked", panel, o); break;
                    case "gethardwarestatus": output["Status"] = d["Status"]; break;
                    default: throw UnknownMethod(typeName, method);
                }
            }
            else if (tn == "lnl_area" && m == "movebadge")
            {
                // MoveBadge here only checks that the area exists and writes a log line, and no
                // badge or area record changes, unlike the real server, which places the badge in
                // the area.
                FindOrThrow(Type("Lnl_Area"), new JObject { ["Id"] = inp["AreaId"] });
                _log.Write($"OA badge {inp["BadgeId"]} moved to area {inp["AreaId"]}");
            }
            else if (tn == "lnl_badge")
            {
                var bt = Type("Lnl_Badge");
                var asg = Type("Lnl_AccessLevelAssignment");
                var badge = FindOrThrow(bt, pvm);
                JObject Source() => FindOrThrow(bt, new JObject { ["BADGEKEY"] = inp["SourceBadgekey"] });
                switch (m)
                {
                    case "assignaccesslevel":
                        foreach (var level in (inp["LevelIn"] as JArray) ?? new JArray(inp["LevelIn"]))
                        {
                            FindOrThrow(Type("Lnl_AccessLevel"), new JObject { ["Id"] = level });
                            var a = new JObject { ["BadgeKey"] = badge["BADGEKEY"], ["AccessLevelId"] = level };
                            if (Find(asg, a) == null) asg.Items.Add(a);
                        }
                        break;
                    case "replaceaccesslevels":
                        var copy = asg.Items.Where(a => OaFilter.Compare(a["BadgeKey"], Source()["BADGEKEY"]) == 0).ToList();
                        asg.Items.RemoveAll(a => OaFilter.Compare(a["BadgeKey"], badge["BADGEKEY"]) == 0);
                        foreach (var a in copy) { var n = (JObject)a.DeepClone(); n["BadgeKey"] = badge["BADGEKEY"]; asg.Items.Add(n); }
                        break;
                    case "replacepin":
                        badge["PIN"] = Source()["PIN"];
                        break;
                    default: throw UnknownMethod(typeName, method);
                }
            }
            else if (tn == "lnl_incomingevent" && m == "sendincomingevent")
            {
                // An incoming event comes back as a hardware event: access granted (0/0), denied (0/1), else a
                // "Generic Event" whose associated text is the description.
                bool grant = (bool?)inp["IsAccessGrant"] == true, deny = (bool?)inp["IsAccessDeny"] == true;
                var ev = new JObject
                {
                    ["event_type"] = 0, ["event_subtype"] = grant ? 0 : deny ? 1 : 0,
                    ["alarm_name"] = grant ? "Access Granted" : deny ? "Access Denied" : "Generic Event",
                    ["access_result"] = grant ? 2 : deny ? 3 : 0,
                    ["event_source_name"] = inp["Source"], ["device_name"] = inp["Device"], ["associated_text"] = inp["Description"],
                    ["badge_extended_id"] = inp["ExtendedID"],
                };
                if (!grant && !deny) ev["event_type"] = 27;
                if (DateTimeOffset.TryParse((string)inp["Time"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var when))
                    ev["timestamp"] = when.ToUnixTimeMilliseconds();
                if (long.TryParse((string)inp["BadgeID"], out var badgeId))
                {
                    ev["badge_id"] = badgeId;
                    var badge = Type("Lnl_Badge").Items.FirstOrDefault(x => OaFilter.Compare(x["ID"], badgeId) == 0);
                    if (badge != null) { ev["badge_key"] = badge["BADGEKEY"]; ev["cardholder_key"] = badge["PERSONID"]; }
                }
                // The device is named as the server knows it (a reader's name) or given by its id.
                var reader = Type("Lnl_Reader").Items.FirstOrDefault(x => string.Equals((string)x["Name"], (string)inp["Device"], StringComparison.OrdinalIgnoreCase));
                if (reader != null) { ev["controller_id"] = reader["PanelID"]; ev["controller_name"] = Panel(reader["PanelID"])?["Name"]; ev["device_id"] = reader["ReaderID"]; }
                else if (int.TryParse((string)inp["Device"], out var dev)) ev["device_id"] = dev;
                if (int.TryParse((string)inp["SubDevice"], out var subDev)) ev["subdevice_id"] = subDev;
                HardwareEvent(ev);
            }
            else
            {
                throw UnknownMethod(typeName, method);
            }
            return new JObject { ["type_name"] = typeName, ["method_name"] = method, ["property_value_map"] = pvm, ["out_parameter_value_map"] = output };
        }

        private static void Bit(JObject d, int bit, string on)
        {
            d["Status"] = string.Equals(on, "true", StringComparison.OrdinalIgnoreCase) ? (int)d["Status"] | bit : (int)d["Status"] & ~bit;
        }

        private static OaError UnknownMethod(string type, string method) => OaError.Bad("openaccess.general.invalidmethod", $"Method {method} is not known for type {type}");
    }
}
