// Stand-in for the OpenAccess server's filter evaluation: the REST filter grammar that 001's QueryTranslator writes
// (Field = 5, !=, <, >, <=, >=, AND, OR, NOT, LIKE "%x%", "quoted" strings, 1/0 booleans, quoted ISO dates, null,
// parentheses) and the event-subscription grammar the event query translators write (field eq 'x' and/or/not,
// ne/gt/ge/lt/le, 'single quoted' strings). Both go through one parser; order_by lists ("Name,-Id") sort the same way.
namespace StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;

    public static class OaFilter
    {
        /// <summary>A compiled filter: given a field getter, does the object match.</summary>
        public delegate bool Pred(Func<string, JToken> field);

        private class Tok { public char Kind; public string Text; }   // Kind: w word, s string, n number, o operator, ( )

        /// <summary>Parses a filter; empty or null matches everything. Throws FormatException on bad syntax.</summary>
        public static Pred Parse(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return f => true;
            var p = new Parser { Toks = Lex(filter) };
            var pred = p.Or();
            if (p.Pos < p.Toks.Count) throw new FormatException($"Unexpected '{p.Toks[p.Pos].Text}' in filter [{filter}]");
            return pred;
        }

        private static List<Tok> Lex(string s)
        {
            var toks = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')' || c == ',') { toks.Add(new Tok { Kind = c, Text = c.ToString() }); i++; continue; }
                if (c == '"' || c == '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < s.Length)
                    {
                        if (c == '"' && s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[i + 1]); i += 2; continue; }
                        if (s[i] == c)
                        {
                            if (c == '\'' && i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    i++;
                    toks.Add(new Tok { Kind = 's', Text = sb.ToString() });
                    continue;
                }
                bool afterOperand = toks.Count > 0 && (toks[^1].Kind == 'w' || toks[^1].Kind == 's' || toks[^1].Kind == 'n' || toks[^1].Kind == ')');
                if (char.IsDigit(c) || ((c == '-' || c == '+') && !afterOperand && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int st = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    toks.Add(new Tok { Kind = 'n', Text = s.Substring(st, i - st) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@')
                {
                    int st = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.' || s[i] == '@')) i++;
                    toks.Add(new Tok { Kind = 'w', Text = s.Substring(st, i - st) });
                    continue;
                }
                foreach (var op in new[] { "!=", "<>", "<=", ">=", "==", "=", "<", ">" })
                {
                    if (string.CompareOrdinal(s, i, op, 0, op.Length) == 0) { toks.Add(new Tok { Kind = 'o', Text = op }); i += op.Length; goto next; }
                }
                throw new FormatException($"Unexpected character '{c}' in filter [{s}]");
            next:;
            }
            return toks;
        }

        private static readonly Dictionary<string, string> WordOps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eq", "=" }, { "ne", "!=" }, { "gt", ">" }, { "ge", ">=" }, { "lt", "<" }, { "le", "<=" }, { "like", "like" },
        };

        private class Parser
        {
            public List<Tok> Toks;
            public int Pos;
            Tok Peek => Pos < Toks.Count ? Toks[Pos] : null;
            bool IsWord(string w) => Peek != null && Peek.Kind == 'w' && string.Equals(Peek.Text, w, StringComparison.OrdinalIgnoreCase);
            void Expect(char k) { if (Peek == null || Peek.Kind != k) throw new FormatException($"Expected '{k}'"); Pos++; }

            public Pred Or()
            {
                var l = And();
                while (IsWord("or")) { Pos++; var a = l; var b = And(); l = f => a(f) || b(f); }
                return l;
            }

            Pred And()
            {
                var l = Not();
                while (IsWord("and")) { Pos++; var a = l; var b = Not(); l = f => a(f) && b(f); }
                return l;
            }

            Pred Not()
            {
                if (IsWord("not")) { Pos++; var a = Not(); return f => !a(f); }
                if (Peek?.Kind == '(') { Pos++; var e = Or(); Expect(')'); return e; }
                return Comparison();
            }

            // An operand: a field name, a literal, or a function call (contains/startswith/endswith/substringof).
            Func<Func<string, JToken>, JToken> Operand()
            {
                var t = Peek ?? throw new FormatException("Missing operand");
                Pos++;
                switch (t.Kind)
                {
                    case 's': { var v = new JValue(t.Text); return f => v; }
                    case 'n': { var v = new JValue(decimal.Parse(t.Text, CultureInfo.InvariantCulture)); return f => v; }
                    case 'w':
                        if (t.Text.Equals("null", StringComparison.OrdinalIgnoreCase)) { var n = JValue.CreateNull(); return f => n; }
                        if (t.Text.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Text.Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            var v = new JValue(t.Text.Equals("true", StringComparison.OrdinalIgnoreCase)); return f => v;
                        }
                        if (Peek?.Kind == '(') return Call(t.Text);
                        var name = t.Text;
                        return f => f(name);
                }
                throw new FormatException($"Unexpected '{t.Text}'");
            }

            Func<Func<string, JToken>, JToken> Call(string fn)
            {
                Expect('(');
                var args = new List<Func<Func<string, JToken>, JToken>> { Operand() };
                while (Peek?.Kind == ',') { Pos++; args.Add(Operand()); }
                Expect(')');
                Func<JToken, string> str = j => j == null || j.Type == JTokenType.Null ? null : (string)j;
                switch (fn.ToLowerInvariant())
                {
                    case "contains": return f => new JValue(str(args[0](f))?.IndexOf(str(args[1](f)) ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
                    case "substringof": return f => new JValue(str(args[1](f))?.IndexOf(str(args[0](f)) ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
                    case "startswith": return f => new JValue(str(args[0](f))?.StartsWith(str(args[1](f)) ?? "", StringComparison.OrdinalIgnoreCase) == true);
                    case "endswith": return f => new JValue(str(args[0](f))?.EndsWith(str(args[1](f)) ?? "", StringComparison.OrdinalIgnoreCase) == true);
                }
                throw new FormatException($"Unknown function {fn}");
            }

            Pred Comparison()
            {
                var left = Operand();
                string op = null;
                if (Peek?.Kind == 'o') op = Peek.Text;
                else if (Peek?.Kind == 'w' && WordOps.TryGetValue(Peek.Text, out var wop)) op = wop;
                if (op == null) return f => Truthy(left(f));   // a bare field or function: true when set / true
                Pos++;
                var right = Operand();
                switch (op)
                {
                    case "=": case "==": return f => Compare(left(f), right(f)) == 0;
                    case "!=": case "<>": return f => Compare(left(f), right(f)) != 0;
                    case "<": return f => Compare(left(f), right(f)) is int c && c < 0 && !IsNull(left(f));
                    case ">": return f => Compare(left(f), right(f)) is int c && c > 0 && !IsNull(right(f));
                    case "<=": return f => Compare(left(f), right(f)) is int c && c <= 0 && !IsNull(left(f));
                    case ">=": return f => Compare(left(f), right(f)) is int c && c >= 0 && !IsNull(right(f));
                    default: return f => Like(left(f), right(f));
                }
            }
        }

        public static bool IsNull(JToken t) => t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined;

        private static bool Truthy(JToken t)
        {
            if (IsNull(t)) return false;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            if (TryNum(t, out var d)) return d != 0;
            var s = t.ToString();
            return s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Like(JToken value, JToken pattern)
        {
            if (IsNull(value) || IsNull(pattern)) return false;
            var rx = "^" + Regex.Escape(pattern.ToString()).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value.ToString(), rx, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static bool TryNum(JToken t, out decimal d)
        {
            d = 0;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) { d = t.Value<decimal>(); return true; }
            return t.Type == JTokenType.String && decimal.TryParse((string)t, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
        }

        private static bool TryBool(JToken t, out bool b)
        {
            b = false;
            if (t.Type == JTokenType.Boolean) { b = (bool)t; return true; }
            if (TryNum(t, out var d) && (d == 0 || d == 1)) { b = d == 1; return true; }
            return t.Type == JTokenType.String && bool.TryParse((string)t, out b);
        }

        public static bool TryDate(JToken t, out DateTime utc)
        {
            utc = default;
            if (t.Type == JTokenType.Date) { utc = ((DateTime)t).ToUniversalTime(); return true; }
            if (t.Type != JTokenType.String) return false;
            var s = (string)t;
            if (s.Length < 8 || !s.Contains('-') && !s.Contains('/')) return false;
            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dto)) return false;
            utc = dto.UtcDateTime;
            return true;
        }

        /// <summary>Orders two values: booleans as booleans (1/0 allowed), numbers as numbers, dates as instants (UTC),
        /// anything else as text ignoring case. Null equals only null and sorts first.</summary>
        public static int? Compare(JToken a, JToken b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn ? 0 : an ? -1 : 1;
            if (a.Type == JTokenType.Boolean || b.Type == JTokenType.Boolean)
            {
                if (TryBool(a, out var x) && TryBool(b, out var y)) return x.CompareTo(y);
            }
            if (TryNum(a, out var da) && TryNum(b, out var db)) return da.CompareTo(db);
            if (TryDate(a, out var ta) && TryDate(b, out var tb)) return ta.CompareTo(tb);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sorts by an order list such as "Name,-Id" (a leading '-' sorts descending); stable.</summary>
        public static List<T> Sort<T>(IEnumerable<T> items, string orderBy, Func<T, string, JToken> field)
        {
            var list = items.ToList();
            if (string.IsNullOrWhiteSpace(orderBy)) return list;
            var keys = orderBy.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (name: k.TrimStart('-', '+').Split(' ')[0], desc: k.StartsWith("-") || k.EndsWith(" desc", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var indexed = list.Select((x, i) => (x, i)).ToList();
            indexed.Sort((p, q) =>
            {
                foreach (var k in keys)
                {
                    int c = Compare(field(p.x, k.name), field(q.x, k.name)) ?? 0;
                    if (c != 0) return k.desc ? -c : c;
                }
                return p.i.CompareTo(q.i);
            });
            return indexed.Select(p => p.x).ToList();
        }
    }
}
