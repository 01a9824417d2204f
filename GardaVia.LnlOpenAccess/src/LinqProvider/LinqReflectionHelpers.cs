using System.Linq;
using System.Linq.Expressions;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Tells which Queryable operator sits at the root of a query expression, so the async
    /// providers can reduce the result sequence the way that operator does.
    /// </summary>
    internal static class LinqReflectionHelpers
    {
        internal enum SequenceMethod
        {
            First,
            FirstPredicate,
            FirstOrDefault,
            FirstOrDefaultPredicate,
            Single,
            SinglePredicate,
            SingleOrDefault,
            Last,
            LastOrDefault,
            ElementAtOrDefault,
        }

        /// <summary>
        /// True when the expression (after quotes, when unwrapQuotes is set) is a call of one of the
        /// Queryable operators above; the Predicate forms are the overloads taking a predicate.
        /// </summary>
        internal static bool TryGetSequenceMethod(Expression expression, bool unwrapQuotes, out SequenceMethod sequenceMethod)
        {
            sequenceMethod = default(SequenceMethod);
            while (unwrapQuotes && expression != null && expression.NodeType == ExpressionType.Quote)
            {
                expression = ((UnaryExpression)expression).Operand;
            }

            var call = expression as MethodCallExpression;
            if (call == null || call.Method.DeclaringType != typeof(Queryable))
            {
                return false;
            }

            bool withPredicate = call.Arguments.Count == 2;
            switch (call.Method.Name)
            {
                case nameof(Queryable.First):
                    sequenceMethod = withPredicate ? SequenceMethod.FirstPredicate : SequenceMethod.First;
                    return true;
                case nameof(Queryable.FirstOrDefault):
                    sequenceMethod = withPredicate ? SequenceMethod.FirstOrDefaultPredicate : SequenceMethod.FirstOrDefault;
                    return true;
                case nameof(Queryable.Single):
                    sequenceMethod = withPredicate ? SequenceMethod.SinglePredicate : SequenceMethod.Single;
                    return true;
                case nameof(Queryable.SingleOrDefault) when !withPredicate:
                    sequenceMethod = SequenceMethod.SingleOrDefault;
                    return true;
                case nameof(Queryable.Last) when !withPredicate:
                    sequenceMethod = SequenceMethod.Last;
                    return true;
                case nameof(Queryable.LastOrDefault) when !withPredicate:
                    sequenceMethod = SequenceMethod.LastOrDefault;
                    return true;
                case nameof(Queryable.ElementAtOrDefault):
                    sequenceMethod = SequenceMethod.ElementAtOrDefault;
                    return true;
            }
            return false;
        }
    }
}
