/*
 * Builds the text filter of an event subscription by visiting a predicate tree and appending to a
 * StringBuilder as each node is met. Translate starts a new builder and visits the partially
 * evaluated body. VisitBinary writes the left operand, the operator and the right operand in that
 * order, and VisitOperand brackets an and/or inside the other kind. VisitMember writes field names
 * and VisitConstant writes literals. Unknown binary and unary operators, constants of unhandled
 * types and every method call throw NotSupportedException. The builder lives in a field that
 * Translate replaces, so calls on one instance must not overlap.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Turns an event predicate into the filter of an event subscription, in the syntax OaEventQuery
    /// writes: field eq 'text', ne, gt, ge, lt, le, and, or, not (...), numbers as they are,
    /// booleans as true/false, dates as 'yyyy-MM-ddTHH:mm:ss'. A member is named by its OaEventField
    /// or ApiEventQueryFieldName attribute, else by its own name. Captured values are evaluated
    /// first. Example: e => e.event_type == 4 &amp;&amp; (e.event_subtype == 76 || e.event_subtype == 77)
    /// gives "event_type eq 4 and (event_subtype eq 76 or event_subtype eq 77)".
    /// </summary>
    public class EventQueryTranslator<T> : ExpressionVisitor
    {
        private readonly Expression<Func<T, bool>> _predicate;
        /// <summary>
        /// Recreated by each Translate call, and the Visit overrides append to whichever builder is
        /// current.
        /// </summary>
        private StringBuilder _filter;

        public EventQueryTranslator(Expression<Func<T, bool>> predicate)
        {
            _predicate = predicate;
        }

        public string Translate()
        {
            _filter = new StringBuilder();
            // The value Visit returns is ignored, because only the appended text matters.
            Visit(Evaluator.PartialEval(_predicate.Body));
            return _filter.ToString();
        }

        protected override Expression VisitBinary(BinaryExpression b)
        {
            string op;
            switch (b.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.And:
                    op = " and ";
                    break;
                case ExpressionType.OrElse:
                case ExpressionType.Or:
                    op = " or ";
                    break;
                case ExpressionType.Equal:
                    op = " eq ";
                    break;
                case ExpressionType.NotEqual:
                    op = " ne ";
                    break;
                case ExpressionType.GreaterThan:
                    op = " gt ";
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    op = " ge ";
                    break;
                case ExpressionType.LessThan:
                    op = " lt ";
                    break;
                case ExpressionType.LessThanOrEqual:
                    op = " le ";
                    break;
                default:
                    throw new NotSupportedException($"The binary operator '{b.NodeType}' is not supported in an event filter");
            }

            // Operands are written before and after the operator, so the text follows the tree
            // from left to right. Comparison operands are never bracketed.
            VisitOperand(b.Left, b.NodeType);
            _filter.Append(op);
            VisitOperand(b.Right, b.NodeType);
            return b;
        }

        /// <summary>
        /// An and/or operand of another kind than its parent is put in parentheses.
        /// </summary>
        private void VisitOperand(Expression operand, ExpressionType parent)
        {
            // Kind is true for and and false for or. For a || (b && c) the parent and operand
            // differ, giving a or (b and c), while a && b && c stays flat.
            bool group = IsLogical(operand.NodeType) && IsLogical(parent) && Kind(operand.NodeType) != Kind(parent);
            if (group)
            {
                _filter.Append("(");
            }
            Visit(operand);
            if (group)
            {
                _filter.Append(")");
            }
        }

        private static bool IsLogical(ExpressionType type)
        {
            return type == ExpressionType.AndAlso || type == ExpressionType.And || type == ExpressionType.OrElse || type == ExpressionType.Or;
        }

        private static bool Kind(ExpressionType type)
        {
            return type == ExpressionType.AndAlso || type == ExpressionType.And;
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    // The operand is always wrapped, so !(e.a == 1) gives not (a eq 1).
                    _filter.Append("not (");
                    Visit(u.Operand);
                    _filter.Append(")");
                    return u;
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.Quote:
                    // Casts, such as the one around an enum field compared with a number, and
                    // Quote nodes leave no trace in the text.
                    Visit(u.Operand);
                    return u;
                default:
                    throw new NotSupportedException($"The unary operator '{u.NodeType}' is not supported in an event filter");
            }
        }

        protected override Expression VisitMember(MemberExpression m)
        {
            // Reached for a static member, which has no instance, or for a member of a constant
            // that partial evaluation left in place; neither is an event field.
            if (m.Expression == null || m.Expression is ConstantExpression)
            {
                throw new NotSupportedException($"The member '{m.Member.Name}' could not be evaluated for an event filter");
            }
            // Only the member's own name is written and the object it is read from is not visited,
            // so e.a.b is written as b.
            _filter.Append(GetFieldName(m.Member));
            return m;
        }

        private static string GetFieldName(MemberInfo member)
        {
            // An OaEventField attribute takes precedence over ApiEventQueryFieldName.
            var eventField = member.GetCustomAttribute<OaEventFieldAttribute>(true);
            if (eventField != null)
            {
                return eventField.Name;
            }
            return ApiEventQueryFieldName.GetFieldName(member.DeclaringType, member.Name);
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            object value = c.Value;
            if (value == null)
            {
                // So e.x == null is written x eq null.
                _filter.Append("null");
            }
            else if (value is string || value is char || value is Guid)
            {
                // Single quotes inside are doubled, so it's becomes 'it''s'.
                _filter.Append("'").Append(value.ToString().Replace("'", "''")).Append("'");
            }
            else if (value is bool boolValue)
            {
                // Booleans are written as words here.
                _filter.Append(boolValue ? "true" : "false");
            }
            else if (value is DateTime dateValue)
            {
                // Written without zone or fraction of a second. A DateTimeOffset skips this case
                // and reaches IFormattable instead.
                _filter.Append("'").Append(dateValue.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)).Append("'");
            }
            else if (value is Enum)
            {
                // This case is kept above IFormattable, which enums also implement; otherwise the
                // enum's name would be written instead of its number.
                _filter.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is IFormattable formattable)
            {
                // Numbers use the invariant culture, so 1.5 is written rather than 1,5.
                _filter.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
            }
            else
            {
                // Other types, such as an array or a plain object, cannot be written.
                throw new NotSupportedException($"The constant '{value}' is not supported in an event filter");
            }
            return c;
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            // String methods such as Contains are refused as well, so only operators can appear in
            // an event filter.
            throw new NotSupportedException($"The method '{m.Method.Name}' is not supported in an event filter");
        }
    }
}
