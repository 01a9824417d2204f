using System.Linq.Expressions;

namespace GardaVia.CCure.LinqProvider
{
    /// <summary>
    /// Evaluates, before translation, every part of an expression that does not depend on the
    /// lambda's parameter (captured variables, method calls on them), so only field accesses and
    /// constants remain.
    /// </summary>
    internal static class Evaluator
    {
        internal static Expression PartialEval(Expression expression)
        {
            var candidates = new Nominator(e => e.NodeType != ExpressionType.Parameter).Nominate(expression);
            return new SubtreeEvaluator(candidates).Eval(expression);
        }
    }
}
