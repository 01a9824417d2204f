/*
 * Turns one single-parameter LINQ predicate into the text of a C-CURE where clause. Translate
 * passes the body through Evaluator.PartialEval and hands the result to Clause, which recurses
 * over the tree. AND and OR go through Group for parentheses, comparisons go through Comparison,
 * and string calls go through MethodCall, while a bare bool member becomes a test against 1.
 * FieldName maps every member read off the lambda parameter to a server field, looking through the
 * interface map when the member belongs to an interface. Value and Quote write constants as
 * literals. Any shape not handled throws NotSupportedException, so a predicate is either sent
 * whole or the query fails.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GardaVia.Attributes;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;

namespace GardaVia.CCure.LinqProvider
{
    /// <summary>
    /// Turns a predicate into the server's where clause: Field = 5, Field = 'text' ('' for a
    /// quote), &lt;&gt;, &lt;, &gt;, &lt;=, &gt;=, Field LIKE '%x%', AND, OR, NOT (...),
    /// parentheses, booleans as 1/0, dates as 'yyyy-MM-ddTHH:mm:ss', null as IS NULL / IS NOT
    /// NULL. Field names come from ApiDataQueryField, ApiField or JsonProperty, in that order.
    /// </summary>
    internal class WhereClauseTranslator
    {
        private readonly Type _implementationType;

        /// <param name="implementationType">The class queried, used to find the field behind an
        /// interface member.</param>
        internal WhereClauseTranslator(Type implementationType)
        {
            _implementationType = implementationType;
        }

        /// <summary>
        /// An always-true predicate (x => true) gives an empty clause, which selects every row.
        /// </summary>
        internal string Translate(LambdaExpression predicate)
        {
            var body = Evaluator.PartialEval(predicate.Body);
            // Only a constant true is special. A constant false reaches Clause, which has no
            // Constant case and throws.
            if (body is ConstantExpression c && c.Value is bool b && b)
                return string.Empty;
            return Clause(body);
        }

        private string Clause(Expression e)
        {
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.And:
                    // The non-short-circuit & and | are written the same as && and ||.
                    return Group(((BinaryExpression)e).Left, e.NodeType) + " AND " + Group(((BinaryExpression)e).Right, e.NodeType);
                case ExpressionType.OrElse:
                case ExpressionType.Or:
                    return Group(((BinaryExpression)e).Left, e.NodeType) + " OR " + Group(((BinaryExpression)e).Right, e.NodeType);
                case ExpressionType.Not:
                    // The operand is always wrapped, so !x.Primary is sent as NOT (Primary = 1).
                    return "NOT (" + Clause(((UnaryExpression)e).Operand) + ")";
                case ExpressionType.Convert:
                    // A conversion around a whole condition adds nothing to the text.
                    return Clause(((UnaryExpression)e).Operand);
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    return Comparison((BinaryExpression)e);
                case ExpressionType.MemberAccess:
                    // A bool field on its own, as in x => x.Primary.
                    return FieldName(e) + " = 1";
                case ExpressionType.Call:
                    return MethodCall((MethodCallExpression)e);
            }
            // Constants, conditionals, arithmetic and every other node kind end here.
            throw new NotSupportedException($"The expression '{e}' cannot be sent to C-CURE.");
        }

        private string Group(Expression e, ExpressionType parent)
        {
            var text = Clause(e);
            bool isAnd = e.NodeType == ExpressionType.AndAlso || e.NodeType == ExpressionType.And;
            bool isOr = e.NodeType == ExpressionType.OrElse || e.NodeType == ExpressionType.Or;
            bool parentIsAnd = parent == ExpressionType.AndAlso || parent == ExpressionType.And;
            // Parentheses are added only where the operator kind changes. For example, x.A == 1 &&
            // (x.B == 2 || x.C == 3) gives A = 1 AND (B = 2 OR C = 3), and an AND under an OR is
            // wrapped as well, while a run of one operator stays flat.
            return (isAnd && !parentIsAnd) || (isOr && parentIsAnd) ? "(" + text + ")" : text;
        }

        private string Comparison(BinaryExpression b)
        {
            // Conversions are stripped first, so a nullable or enum field compared with a constant
            // still yields its plain field name.
            var left = StripConvert(b.Left);
            var right = StripConvert(b.Right);
            var op = b.NodeType;
            // The sides swap only when the constant is on the left alone. Two fields or two
            // constants fall through and throw below or in FieldName.
            if (left is ConstantExpression && !(right is ConstantExpression))
            {
                // 5 == x.F is written F = 5; the order comparisons turn round with it.
                (left, right) = (right, left);
                op = op == ExpressionType.LessThan ? ExpressionType.GreaterThan
                    : op == ExpressionType.GreaterThan ? ExpressionType.LessThan
                    : op == ExpressionType.LessThanOrEqual ? ExpressionType.GreaterThanOrEqual
                    : op == ExpressionType.GreaterThanOrEqual ? ExpressionType.LessThanOrEqual
                    : op;
            }
            // After partial evaluation the value side must be a ConstantExpression, so a second
            // field or an unevaluated expression cannot be sent.
            if (!(right is ConstantExpression constant))
                throw new NotSupportedException($"The comparison '{b}' needs a field on one side and a value on the other.");

            var field = FieldName(left);
            // A null value works only with == and !=, giving F IS NULL and F IS NOT NULL; x.F >
            // null throws.
            if (constant.Value == null)
            {
                if (op == ExpressionType.Equal) return field + " IS NULL";
                if (op == ExpressionType.NotEqual) return field + " IS NOT NULL";
                throw new NotSupportedException($"The comparison '{b}' with null is not supported.");
            }
            string sqlOp;
            switch (op)
            {
                case ExpressionType.Equal: sqlOp = " = "; break;
                case ExpressionType.NotEqual: sqlOp = " <> "; break;
                case ExpressionType.LessThan: sqlOp = " < "; break;
                case ExpressionType.LessThanOrEqual: sqlOp = " <= "; break;
                case ExpressionType.GreaterThan: sqlOp = " > "; break;
                // Clause sends only the six comparison kinds here, so the default case is
                // GreaterThanOrEqual.
                default: sqlOp = " >= "; break;
            }
            return field + sqlOp + Value(constant.Value);
        }

        private string MethodCall(MethodCallExpression m)
        {
            // Only instance string methods whose first argument is a constant string are handled.
            // Any further argument, such as a comparison kind, is not part of the clause.
            if (m.Method.DeclaringType == typeof(string) && m.Object != null && m.Arguments.Count >= 1
                && StripConvert(m.Arguments[0]) is ConstantExpression arg && arg.Value is string text)
            {
                switch (m.Method.Name)
                {
                    // For example, x.Name.Contains("a'b") becomes Name LIKE '%a''b%'.
                    case "Contains": return FieldName(m.Object) + " LIKE " + Quote("%" + text + "%");
                    case "StartsWith": return FieldName(m.Object) + " LIKE " + Quote(text + "%");
                    case "EndsWith": return FieldName(m.Object) + " LIKE " + Quote("%" + text);
                    case "Equals": return FieldName(m.Object) + " = " + Quote(text);
                }
            }
            // Any other method, or one of these with a non-constant argument, throws.
            throw new NotSupportedException($"The method '{m.Method.Name}' cannot be sent to C-CURE.");
        }

        private static Expression StripConvert(Expression e)
        {
            // Quote nodes are stripped too, so a quoted operand is read as its content.
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked || e.NodeType == ExpressionType.Quote)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        private string FieldName(Expression e)
        {
            // Only a property read straight off the lambda parameter, possibly through a cast of
            // that parameter, names a field. Nested members such as x.A.B, fields and static
            // members throw.
            if (StripConvert(e) is MemberExpression m && m.Expression != null && StripConvert(m.Expression).NodeType == ExpressionType.Parameter && m.Member is PropertyInfo prop)
                return GetFieldName(ImplementationProperty(prop));
            throw new NotSupportedException($"'{e}' is not a field of the queried object.");
        }

        /// <summary>
        /// For a member of an interface, the property of the queried class that implements it
        /// (explicit implementations included), so its attributes name the field.
        /// </summary>
        private PropertyInfo ImplementationProperty(PropertyInfo prop)
        {
            // The property is used as given when it is not an interface member, when the queried
            // class does not implement that interface, or when it has no getter.
            if (!prop.DeclaringType.IsInterface || !prop.DeclaringType.IsAssignableFrom(_implementationType) || prop.GetMethod == null)
                return prop;
            var map = _implementationType.GetInterfaceMap(prop.DeclaringType);
            // The interface map lists interface methods and their implementations at matching
            // positions, so the getter's index finds the class's own getter.
            var target = map.TargetMethods[Array.IndexOf(map.InterfaceMethods, prop.GetMethod)];
            // Non-public properties are searched as well, because explicit implementations are
            // private. If none matches, the interface property itself is named.
            return _implementationType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.GetMethod == target) ?? prop;
        }

        internal static string GetFieldName(PropertyInfo prop)
        {
            var dataQueryField = prop.GetCustomAttribute<ApiDataQueryFieldAttribute>(true);
            if (!string.IsNullOrEmpty(dataQueryField?.Name))
                return dataQueryField.Name;
            var apiField = prop.GetCustomAttributes(typeof(ApiField), true).FirstOrDefault() as ApiField;
            if (!string.IsNullOrEmpty(apiField?.Name))
                return apiField.Name;
            var jsonProperty = prop.GetCustomAttribute<JsonPropertyAttribute>(true);
            if (!string.IsNullOrEmpty(jsonProperty?.PropertyName))
                return jsonProperty.PropertyName;
            // An explicit interface implementation is named "Interface.Member"; the field is Member.
            return prop.Name.Substring(prop.Name.LastIndexOf('.') + 1);
        }

        private static string Value(object value)
        {
            // These cases sit above IFormattable, which DateTime, DateTimeOffset, Guid and enums
            // also implement. Below it, an enum would print its name instead of its number, and
            // dates would take the general format.
            switch (value)
            {
                case bool b: return b ? "1" : "0";
                case string s: return Quote(s);
                case char ch: return Quote(ch.ToString());
                // Seconds are the finest unit and no zone or offset is written, so a
                // DateTimeOffset appears in its own offset's clock time.
                case DateTime d: return Quote(d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                case DateTimeOffset o: return Quote(o.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                case Guid g: return Quote(g.ToString());
                // An enum goes out as its underlying number, read through Int64.
                case Enum en: return Convert.ToInt64(en).ToString(CultureInfo.InvariantCulture);
                // Numbers use the invariant culture, so 1.5 is written 1.5 whatever the thread
                // culture.
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            }
            // Any other type is sent as its quoted ToString.
            return Quote(value.ToString());
        }

        private static string Quote(string text)
        {
            // Single quotes are doubled, so it's becomes 'it''s'.
            return "'" + text.Replace("'", "''") + "'";
        }
    }
}
