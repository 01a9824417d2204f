// Stand-in for the OpenAccess server's filter evaluation: the REST filter grammar that 001's QueryTranslator writes
// (Field = 5, !=, <, >, <=, >=, AND, OR, NOT, LIKE "%x%", "quoted" strings, 1/0 booleans, quoted ISO dates, null,
// parentheses) and the event-subscription grammar the event query translators write (field eq 'x' and/or/not,
// ne/gt/ge/lt/le, 'single quoted' strings). Both go through one parser; order_by lists ("Name,-Id") sort the same way.
// The C-CURE web service's WhereClause ([Field], IS [NOT] NULL, [NOT] LIKE, [NOT] IN (...), TRUE/FALSE as
// 1/0) goes through it too, with its own comparisons and value coercion (ParseWhere, Where, SqlCompare).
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
        public static Pred Parse(string filter) => Parse(filter, false);

        /// <summary>Compiles a C-CURE WhereClause to a row test (field names ignore case); empty matches every row.</summary>
        public static Func<JObject, bool> ParseWhere(string clause)
        {
            var pred = Parse(clause, true);
            return r => pred(n => r.Property(n, StringComparison.OrdinalIgnoreCase)?.Value);
        }

        private static Pred Parse(string filter, bool sql)
        {
            if (string.IsNullOrWhiteSpace(filter)) return f => true;
            var p = new Parser { Toks = Lex(filter, sql), Sql = sql };
            var pred = p.Or();
            if (p.Pos < p.Toks.Count) throw new FormatException($"Unexpected '{p.Toks[p.Pos].Text}' in filter [{filter}]");
            return pred;
        }

        private static List<Tok> Lex(string s, bool sql)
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
                if (c == '[')
                {
                    int j = s.IndexOf(']', i);
                    if (j < 0) throw new FormatException($"Unclosed '[' in filter [{s}]");
                    toks.Add(new Tok { Kind = 'w', Text = s.Substring(i + 1, j - i - 1) });
                    i = j + 1;
                    continue;
                }
                bool afterOperand = !sql && toks.Count > 0 && (toks[^1].Kind == 'w' || toks[^1].Kind == 's' || toks[^1].Kind == 'n' || toks[^1].Kind == ')');
                if (char.IsDigit(c) || ((c == '-' || c == '+') && !afterOperand && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int st = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    toks.Add(new Tok { Kind = 'n', Text = s.Substring(st, i - st) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '*')
                {
                    int st = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.' || s[i] == '@' || s[i] == '*')) i++;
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
            public bool Sql;
            Tok Peek => Pos < Toks.Count ? Toks[Pos] : null;
            bool IsWord(string w) => Peek != null && Peek.Kind == 'w' && string.Equals(Peek.Text, w, StringComparison.OrdinalIgnoreCase);
            void Expect(char k) { if (Peek == null || Peek.Kind != k) throw new FormatException($"Expected '{k}'"); Pos++; }
            bool Word(string w) { if (!IsWord(w)) return false; Pos++; return true; }
            Tok Next() => Peek != null ? Toks[Pos++] : throw new FormatException("clause ends too early");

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
                return Sql ? Where() : Comparison();
            }

            // A C-CURE condition: Field IS [NOT] NULL, Field [NOT] LIKE 'p', Field [NOT] IN (v, ...), Field op value.
            Pred Where()
            {
                var field = Next();
                if (field.Kind != 'w') throw new FormatException("field name expected at '" + field.Text + "'");
                string name = field.Text;
                if (Word("is"))
                {
                    bool not = Word("not");
                    if (!Word("null")) throw new FormatException("NULL expected after IS");
                    return f => IsNull(f(name)) == !not;
                }
                bool neg = Word("not");
                if (Word("like"))
                {
                    var pat = Next();
                    var rx = new Regex("^" + Regex.Escape(pat.Text).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return f => { var v = f(name); return !IsNull(v) && rx.IsMatch(Str(v)) != neg; };
                }
                if (Word("in"))
                {
                    Expect('(');
                    var items = new List<object> { Literal() };
                    while (Peek?.Kind == ',') { Pos++; items.Add(Literal()); }
                    Expect(')');
                    return f => { var v = f(name); return !IsNull(v) && items.Any(x => x != null && SqlCompare(v, x) == 0) != neg; };
                }
                if (neg) throw new FormatException("LIKE or IN expected after NOT");
                var op = Next();
                if (op.Kind != 'o') throw new FormatException("operator expected at '" + op.Text + "'");
                var lit = Literal();
                return f =>
                {
                    var v = f(name);
                    if (IsNull(v) || lit == null) return false;   // as in SQL, a comparison with NULL is never true
                    int c = SqlCompare(v, lit);
                    return op.Text switch
                    {
                        "=" or "==" => c == 0,
                        "<>" or "!=" => c != 0,
                        "<" => c < 0,
                        ">" => c > 0,
                        "<=" => c <= 0,
                        _ => c >= 0,
                    };
                };
            }

            // A C-CURE value: a number is a double, a quoted one a string; NULL is null, TRUE/FALSE are 1/0.
            object Literal()
            {
                var t = Next();
                if (t.Kind == 'n') return double.Parse(t.Text, CultureInfo.InvariantCulture);
                if (t.Kind == 's') return t.Text;
                if (t.Kind == 'w' && t.Text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
                if (t.Kind == 'w' && t.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return 1d;
                if (t.Kind == 'w' && t.Text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return 0d;
                throw new FormatException("value expected at '" + t.Text + "'");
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

        // C-CURE coercion: stored values as text (dates as yyyy-MM-ddTHH:mm:ss), numbers as doubles (booleans 1/0).
        private static string Str(JToken v) => v.Type == JTokenType.Date ? ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss") : v is JValue jv ? Convert.ToString(jv.Value, CultureInfo.InvariantCulture) : v.ToString();

        private static bool Num(JToken v, out double d)
        {
            d = 0;
            switch (v.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float: d = (double)v; return true;
                case JTokenType.Boolean: d = (bool)v ? 1 : 0; return true;
                case JTokenType.String:
                    var s = (string)v;
                    if (bool.TryParse(s, out var b)) { d = b ? 1 : 0; return true; }
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                default: return false;
            }
        }

        private static bool Date(string s, out DateTime d)
        {
            d = default;
            return Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}") && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        // A C-CURE comparison of a stored value with a literal: numbers as numbers, ISO dates as dates, anything else
        // as text without case.
        private static int SqlCompare(JToken v, object lit)
        {
            if (lit is double d)
                return Num(v, out var x) ? x.CompareTo(d) : string.Compare(Str(v), d.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            var s = (string)lit;
            if (Num(v, out var x2) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return x2.CompareTo(y);
            if (Date(s, out var dl) && Date(Str(v), out var dv)) return dv.CompareTo(dl);
            return string.Compare(Str(v), s, StringComparison.OrdinalIgnoreCase);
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
