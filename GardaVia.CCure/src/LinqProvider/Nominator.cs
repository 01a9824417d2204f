/*
 * Walks an expression tree bottom-up and collects each node that passes the supplied predicate,
 * provided all of its descendants pass as well. Nested passing nodes are all collected, and
 * SubtreeEvaluator later folds only the outermost ones into constants. Each call to Nominate
 * replaces the candidate set, so the set returned belongs to that one tree.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace GardaVia.CCure.LinqProvider
{
    internal class Nominator : ExpressionVisitor
    {
        Func<Expression, bool> fnCanBeEvaluated;
        HashSet<Expression> candidates;
        bool cannotBeEvaluated;

        internal Nominator(Func<Expression, bool> fnCanBeEvaluated)
        {
            this.fnCanBeEvaluated = fnCanBeEvaluated;
        }
        internal HashSet<Expression> Nominate(Expression expression)
        {
            this.candidates = new HashSet<Expression>();
            Visit(expression);
            return this.candidates;
        }

        public override Expression Visit(Expression expression)
        {
            if (expression != null)
            {
                // Save the flag and clear it so this subtree is judged on its own, independent of
                // siblings visited earlier.
                bool saveCannotBeEvaluated = this.cannotBeEvaluated;
                this.cannotBeEvaluated = false;
                base.Visit(expression);
                if (!this.cannotBeEvaluated)
                {
                    if (this.fnCanBeEvaluated(expression))
                    {
                        this.candidates.Add(expression);
                    }
                    else
                    {
                        this.cannotBeEvaluated = true;
                    }
                }
                // The OR brings back a failure from an earlier sibling, so the parent is still
                // blocked. For example, with a predicate that rejects parameters, x.Age > 3 + 4
                // nominates 3, 4 and 3 + 4, but not x, x.Age or the comparison.
                this.cannotBeEvaluated |= saveCannotBeEvaluated;
            }
            return expression;
        }
    }
}
