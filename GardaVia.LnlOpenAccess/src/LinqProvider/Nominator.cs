/*
 * Marks which nodes of an expression tree can be computed locally: a post-order walk adds a node
 * to the candidate set only when no descendant was rejected and the supplied predicate accepts it.
 * SubtreeEvaluator consumes the resulting set.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GardaVia.LnlOpenAccess.LinqProvider
{
    class Nominator : ExpressionVisitor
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
            this.Visit(expression);
            return this.candidates;
        }

        public override Expression Visit(Expression expression)
        {
            if (expression != null)
            {
                // Saving and resetting the flag keeps a rejected sibling from blocking this node,
                // while the OR below still passes any rejection in this subtree up to the parent.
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
                this.cannotBeEvaluated |= saveCannotBeEvaluated;
            }
            return expression;
        }
    }
}
