// Stand-in for the OpenAccess server's data: the object types (type_name), their schemas and instances, kept in
// memory and seeded from openaccess-seed.json beside the app.
namespace StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Microsoft.AspNetCore.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>One OpenAccess type: schema, key fields, fields handed out on add, and its instances.</summary>
    public class OaType
    {
        public string Name;
        public string[] Keys = new string[0];
        public string[] Auto = new string[0];
        public string Event;                       // software event object type (Cardholder, Badge, ...), or null
        public JObject Spec = new JObject();       // property name → "type [key] [read] [req] [list:Lnl_X]"
        public JObject Defaults = new JObject();   // values an added object gets for fields it leaves out
        public Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<JObject> Items = new List<JObject>();

        /// <summary>A field by name (any case) or by an alias the client queries it by.</summary>
        public JToken Get(JObject o, string name)
        {
            return o.GetValue(name, StringComparison.OrdinalIgnoreCase)
                ?? (Aliases.TryGetValue(name, out var real) ? o.GetValue(real, StringComparison.OrdinalIgnoreCase) : null);
        }

        public string ListOf(string prop)
        {
            var spec = (string)Spec.GetValue(prop, StringComparison.OrdinalIgnoreCase);
            return spec?.Split(' ').FirstOrDefault(w => w.StartsWith("list:"))?.Substring(5);
        }
    }

    public partial class OaServer
    {
        private readonly Dictionary<string, OaType> _types = new Dictionary<string, OaType>(StringComparer.OrdinalIgnoreCase);
        private readonly JObject _seed;

        public static JToken Json(string text)
        {
            using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(r);
            }
        }

        public static string Now(DateTime? t = null) => (t ?? DateTime.Now).ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

        private void LoadSeed()
        {
            foreach (var tp in ((JObject)_seed["types"]).Properties())
            {
                var d = (JObject)tp.Value;
                var t = Type(tp.Name);
                if ((bool?)d["dropdown"] == true)
                {
                    t.Keys = t.Auto = new[] { "ID" };
                    t.Spec = new JObject { ["ID"] = "int32 key read", ["Name"] = "string req" };
                }
                t.Keys = d["keys"]?.ToObject<string[]>() ?? t.Keys;
                t.Auto = d["auto"]?.ToObject<string[]>() ?? t.Auto;
                t.Event = (string)d["event"];
                t.Spec = (JObject)d["properties"] ?? t.Spec;
                t.Defaults = (JObject)d["defaults"] ?? t.Defaults;
                foreach (var a in ((JObject)d["aliases"])?.Properties() ?? Enumerable.Empty<JProperty>()) t.Aliases[a.Name] = (string)a.Value;
                foreach (JObject o in (JArray)d["instances"] ?? new JArray()) t.Items.Add(o);
                if (d["generate"] is JObject g)
                {
                    // Bulk objects for paging: the template's "{n}" is replaced by 1..count, keys are handed out.
                    for (int n = 1; n <= (int)g["count"]; n++)
                    {
                        var o = (JObject)Json(g["template"].ToString().Replace("{n}", n.ToString(CultureInfo.InvariantCulture)));
                        HandOutKeys(t, o);
                        t.Items.Add(o);
                    }
                }
            }
        }

        /// <summary>The type by name (any case); unknown names start empty.</summary>
        public OaType Type(string name)
        {
            if (string.IsNullOrEmpty(name)) throw OaError.Bad("openaccess.general.invalidtypename", "type_name is required");
            if (!_types.TryGetValue(name, out var t)) _types[name] = t = new OaType { Name = name };
            return t;
        }

        /// <summary>The type schema as `GET type` gives it, with drop-down possible values read from the list types.</summary>
        public JObject Schema(OaType t)
        {
            var spec = t.Spec.HasValues ? t.Spec : Derive(t);
            if (!spec.HasValues) throw OaError.NotFound($"There is no type {t.Name}");
            var props = new JArray();
            foreach (var p in spec.Properties())
            {
                var words = ((string)p.Value).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var type = words[0] == "datetime" ? "datetime (string)" : words[0];
                var prop = new JObject
                {
                    ["name"] = p.Name,
                    ["type"] = type,
                    ["access"] = words.Contains("read") ? "Read" : words.Contains("view") ? "View" : "Edit",
                    ["is_key"] = words.Contains("key"),
                    ["is_required"] = words.Contains("req"),
                    ["max_length"] = type == "string" ? 64 : 0,
                    ["display_name"] = p.Name,
                };
                var list = t.ListOf(p.Name);
                if (list != null)
                {
                    var pv = new JObject();
                    foreach (var v in Type(list).Items) pv[(string)Type(list).Get(v, "ID")] = Type(list).Get(v, "Name");
                    prop["possible_values"] = pv;
                }
                props.Add(prop);
            }
            return new JObject { ["type_name"] = t.Name, ["properties"] = props };
        }

        // Types without a written schema get one from the fields their instances hold.
        private static JObject Derive(OaType t)
        {
            var spec = new JObject();
            foreach (var p in t.Items.SelectMany(o => o.Properties()))
            {
                if (spec[p.Name] != null) continue;
                var k = p.Value.Type;
                spec[p.Name] = (k == JTokenType.Integer ? "int32" : k == JTokenType.Boolean ? "boolean" : k == JTokenType.Object ? "object" : "string")
                    + (t.Keys.Contains(p.Name, StringComparer.OrdinalIgnoreCase) ? " key" : "");
            }
            return spec;
        }

        /// <summary>Fills the fields the server hands out (missing, null or 0) with the next free number.</summary>
        private static void HandOutKeys(OaType t, JObject o)
        {
            foreach (var f in t.Auto)
            {
                var v = t.Get(o, f);
                if (!OaFilter.IsNull(v) && !(v.Type == JTokenType.Integer && (long)v == 0)) continue;
                long next = t.Items.Select(i => t.Get(i, f)).Where(x => x != null && long.TryParse(x.ToString(), out _))
                    .Select(x => long.Parse(x.ToString())).DefaultIfEmpty(0).Max() + 1;
                var existing = o.Properties().FirstOrDefault(p => p.Name.Equals(f, StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.Value = next; else o[f] = next;
            }
        }

        /// <summary>The instance whose key fields equal the given map's, or null.</summary>
        public JObject Find(OaType t, JObject map, bool partial = false)
        {
            var keys = t.Keys.Where(k => !OaFilter.IsNull(t.Get(map, k)) && t.Get(map, k).ToString() != "").ToList();
            if (keys.Count == 0 || (!partial && keys.Count < t.Keys.Length))
                throw OaError.Bad("openaccess.general.missingkey", $"{t.Name} needs its key fields {string.Join(", ", t.Keys)}");
            return t.Items.FirstOrDefault(o => keys.All(k => OaFilter.Compare(t.Get(o, k), t.Get(map, k)) == 0));
        }

        public JObject FindOrThrow(OaType t, JObject map, bool partial = false)
        {
            return Find(t, map, partial) ?? throw OaError.NotFound($"There is no object of type {t.Name} with {KeyText(t, map)}");
        }

        public static string KeyText(OaType t, JObject o) => string.Join(", ", t.Keys.Select(k => $"{k}={t.Get(o, k)}"));

        /// <summary>A property_value_map as stored: nulls and the "none" (0) drop-down value are left out.</summary>
        private static JObject Clean(OaType t, JObject pvm, JObject into = null)
        {
            into = into ?? new JObject();
            foreach (var p in pvm.Properties())
            {
                var name = into.Properties().FirstOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))?.Name ?? p.Name;
                bool none = OaFilter.IsNull(p.Value) || (t.ListOf(p.Name) != null && p.Value.Type == JTokenType.Integer && (long)p.Value == 0);
                if (none) into.Remove(name); else into[name] = p.Value.DeepClone();
            }
            foreach (var p in t.Spec.Properties().Where(p => p.Name.Equals("LastChanged", StringComparison.OrdinalIgnoreCase)))
            {
                into[p.Name] = Now();
            }
            return into;
        }

        /// <summary>One paged reply: filter, order_by (or orderby), page_number (echoed), page_size.</summary>
        public static JObject Page<T>(HttpContext http, IEnumerable<T> items, string typeName, Func<T, string, JToken> field, Func<T, JToken> project, string filter = null)
        {
            var q = http.Request.Query;
            var pred = OaFilter.Parse(filter ?? q["filter"].FirstOrDefault());
            var list = OaFilter.Sort(items.Where(o => pred(n => field(o, n))), q["order_by"].FirstOrDefault() ?? q["orderby"].FirstOrDefault(), field);
            int number = int.TryParse(q["page_number"], out var pn) && pn > 0 ? pn : 1;
            int size = int.TryParse(q["page_size"], out var ps) && ps > 0 ? ps : 100;
            var page = list.Skip((number - 1) * size).Take(size).Select(project).ToList();
            return new JObject
            {
                ["page_number"] = number,
                ["page_size"] = size,
                ["total_pages"] = (list.Count + size - 1) / size,
                ["total_items"] = list.Count,
                ["count"] = page.Count,
                ["type_name"] = typeName,
                ["item_list"] = new JArray(page),
            };
        }

        public static JObject Wrap(OaType t, JObject o) => new JObject { ["type_name"] = t.Name, ["property_value_map"] = o.DeepClone() };
    }

    /// <summary>An OpenAccess error reply: {"error": {"code", "message"}} with its HTTP status.</summary>
    public class OaError : Exception
    {
        public int Status { get; }
        public string Code { get; }

        public OaError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        public static OaError Bad(string code, string message) => new OaError(400, code, message);
        public static OaError NotFound(string message) => new OaError(404, "openaccess.general.objectnotfound", message);
        public static OaError Exists(string message) => new OaError(409, "openaccess.general.objectalreadyexists", message);

        public JObject Body() => new JObject { ["error"] = new JObject { ["code"] = Code, ["message"] = Message } };
    }
}
