/*
 * Replaces nominated subtrees with their computed values: the top-down walk stops at the first
 * candidate on each path, so the largest evaluable subtree becomes a single constant and its
 * children are never visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GardaVia.LnlOpenAccess.LinqProvider
{
    class SubtreeEvaluator : ExpressionVisitor
    {
        HashSet<Expression> candidates;

        internal SubtreeEvaluator(HashSet<Expression> candidates)
        {
            this.candidates = candidates;
        }

        internal Expression Eval(Expression exp)
        {
            return this.Visit(exp);
        }

        public override Expression Visit(Expression exp)
        {
            if (exp == null)
            {
                return null;
            }
            if (this.candidates.Contains(exp))
            {
                return this.Evaluate(exp);
            }
            return base.Visit(exp);
        }

        private Expression Evaluate(Expression e)
        {
            if (e.NodeType == ExpressionType.Constant)
            {
                return e;
            }
            // A non-constant candidate is wrapped in a parameterless lambda, compiled and invoked
            // once; passing e.Type keeps the node's static type, such as a nullable int.
            LambdaExpression lambda = Expression.Lambda(e);
            Delegate fn = lambda.Compile();            
            return Expression.Constant(fn.DynamicInvoke(null), e.Type);
        }
    }
}
