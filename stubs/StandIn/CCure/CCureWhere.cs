// Stand-in for the C-CURE web service's WhereClause evaluation (Objects/GetAllWithCriteria), in the
// grammar chosen in CONTRACTS.md: Field = 5, Field = 'text' ('' escapes), <>, <, >, <=, >=, LIKE '%x%',
// IS [NOT] NULL, AND, OR, NOT (...), parentheses; booleans as 1/0, dates as 'yyyy-MM-ddTHH:mm:ss'.
namespace StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;

    public static class CCureWhere
    {
        /// <summary>Compiles a WhereClause to a row test; an empty clause matches every row. Bad syntax throws FormatException.</summary>
        public static Func<JObject, bool> Parse(string clause)
        {
            if (string.IsNullOrWhiteSpace(clause)) return r => true;
            var p = new Parser { T = Tokenize(clause) };
            var f = p.Or();
            if (!p.End) throw new FormatException("unexpected '" + p.T[p.P].Text + "'");
            return f;
        }

        private record Tok(char Kind, string Text);   // I identifier/keyword, N number, S string, O operator

        private static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'')
                {
                    var sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length) throw new FormatException("unclosed string");
                        if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i++; continue; } i++; break; }
                        sb.Append(s[i]);
                    }
                    list.Add(new Tok('S', sb.ToString()));
                    continue;
                }
                if (c == '[')
                {
                    int j = s.IndexOf(']', i);
                    if (j < 0) throw new FormatException("unclosed [");
                    list.Add(new Tok('I', s.Substring(i + 1, j - i - 1)));
                    i = j + 1;
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '*')
                {
                    int j = i;
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '*' || s[j] == '.')) j++;
                    list.Add(new Tok('I', s[i..j]));
                    i = j;
                    continue;
                }
                if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int j = i + 1;
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                    list.Add(new Tok('N', s[i..j]));
                    i = j;
                    continue;
                }
                var op = new[] { "<=", ">=", "<>", "!=", "=", "<", ">", "(", ")", "," }.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, o.Length) == 0);
                if (op == null) throw new FormatException("unexpected character '" + c + "'");
                list.Add(new Tok('O', op));
                i += op.Length;
            }
            return list;
        }

        private class Parser
        {
            public List<Tok> T;
            public int P;
            public bool End => P >= T.Count;

            private bool Kw(string k)
            {
                if (End || T[P].Kind != 'I' || !T[P].Text.Equals(k, StringComparison.OrdinalIgnoreCase)) return false;
                P++;
                return true;
            }

            private bool Sym(string s)
            {
                if (End || T[P].Kind != 'O' || T[P].Text != s) return false;
                P++;
                return true;
            }

            private Tok Next() => End ? throw new FormatException("clause ends too early") : T[P++];

            public Func<JObject, bool> Or()
            {
                var l = And();
                while (Kw("OR")) { var a = l; var b = And(); l = r => a(r) || b(r); }
                return l;
            }

            private Func<JObject, bool> And()
            {
                var l = Unary();
                while (Kw("AND")) { var a = l; var b = Unary(); l = r => a(r) && b(r); }
                return l;
            }

            private Func<JObject, bool> Unary()
            {
                if (Kw("NOT")) { var f = Unary(); return r => !f(r); }
                if (Sym("("))
                {
                    var f = Or();
                    if (!Sym(")")) throw new FormatException("missing )");
                    return f;
                }
                var field = Next();
                if (field.Kind != 'I') throw new FormatException("field name expected at '" + field.Text + "'");
                string name = field.Text;
                if (Kw("IS"))
                {
                    bool not = Kw("NOT");
                    if (!Kw("NULL")) throw new FormatException("NULL expected after IS");
                    return r => IsNull(Get(r, name)) == !not;
                }
                bool neg = Kw("NOT");
                if (Kw("LIKE"))
                {
                    var pat = Next();
                    var rx = new Regex("^" + Regex.Escape(pat.Text).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return r => { var v = Get(r, name); return !IsNull(v) && rx.IsMatch(Str(v)) != neg; };
                }
                if (Kw("IN"))
                {
                    if (!Sym("(")) throw new FormatException("( expected after IN");
                    var items = new List<object>();
                    do { items.Add(Literal()); } while (Sym(","));
                    if (!Sym(")")) throw new FormatException("missing )");
                    return r => { var v = Get(r, name); return !IsNull(v) && items.Any(x => x != null && Compare(v, x) == 0) != neg; };
                }
                if (neg) throw new FormatException("LIKE or IN expected after NOT");
                var op = Next();
                if (op.Kind != 'O') throw new FormatException("operator expected at '" + op.Text + "'");
                var lit = Literal();
                return r =>
                {
                    var v = Get(r, name);
                    if (IsNull(v) || lit == null) return false;   // as in SQL, a comparison with NULL is never true
                    int c = Compare(v, lit);
                    return op.Text switch
                    {
                        "=" => c == 0,
                        "<>" or "!=" => c != 0,
                        "<" => c < 0,
                        ">" => c > 0,
                        "<=" => c <= 0,
                        ">=" => c >= 0,
                        _ => throw new FormatException("unknown operator " + op.Text)
                    };
                };
            }

            // A number literal is a double, a quoted one a string; NULL is null, TRUE/FALSE are 1/0.
            private object Literal()
            {
                var t = Next();
                if (t.Kind == 'N') return double.Parse(t.Text, CultureInfo.InvariantCulture);
                if (t.Kind == 'S') return t.Text;
                if (t.Kind == 'I' && t.Text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
                if (t.Kind == 'I' && t.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return 1d;
                if (t.Kind == 'I' && t.Text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return 0d;
                throw new FormatException("value expected at '" + t.Text + "'");
            }
        }

        private static JToken Get(JObject r, string name) => r.Property(name, StringComparison.OrdinalIgnoreCase)?.Value;

        private static bool IsNull(JToken v) => v == null || v.Type == JTokenType.Null || v.Type == JTokenType.Undefined;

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

        // Numbers compare as numbers, ISO dates as dates, anything else as text without case.
        private static int Compare(JToken v, object lit)
        {
            if (lit is double d)
                return Num(v, out var x) ? x.CompareTo(d) : string.Compare(Str(v), d.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            var s = (string)lit;
            if (Num(v, out var x2) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return x2.CompareTo(y);
            if (Date(s, out var dl) && Date(Str(v), out var dv)) return dv.CompareTo(dl);
            return string.Compare(Str(v), s, StringComparison.OrdinalIgnoreCase);
        }
    }
}
