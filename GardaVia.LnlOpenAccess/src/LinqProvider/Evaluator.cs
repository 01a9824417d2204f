using System;
using System.Linq;
using System.Linq.Expressions;
using GardaVia.LnlOpenAccess.LinqProvider;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Folds the parts of a query expression that do not depend on the query's parameters (captured
    /// variables, member reads, method calls on them) into constants, so the translators see values.
    /// </summary>
    public static class Evaluator
    {
        public static Expression PartialEval(Expression expression, Func<Expression, bool> fnCanBeEvaluated)
        {
            return new SubtreeEvaluator(new Nominator(fnCanBeEvaluated).Nominate(expression)).Eval(expression);
        }

        /// <summary>
        /// Evaluates every subtree that holds no parameter and no query (so an operator applied to
        /// the query itself, such as First() on the root, is left to the provider).
        /// </summary>
        public static Expression PartialEval(Expression expression)
        {
            return PartialEval(expression, CanBeEvaluatedLocally);
        }

        private static bool CanBeEvaluatedLocally(Expression expression)
        {
            return expression.NodeType != ExpressionType.Parameter
                && !(expression is ConstantExpression constant && constant.Value is IQueryable);
        }
    }
}
