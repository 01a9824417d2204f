/*
 * Replaces nominated subtrees with constants computed at once. Visit works top-down and stops at
 * the first node found in the set, so each outermost candidate is evaluated whole. The HashSet
 * compares nodes by reference, so it must come from Nominator run on the same tree instance that
 * is passed to Eval.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace GardaVia.CCure.LinqProvider
{
    internal class SubtreeEvaluator : ExpressionVisitor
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
                return Evaluate(exp);
            }
            return base.Visit(exp);
        }

        private Expression Evaluate(Expression e)
        {
            if (e.NodeType == ExpressionType.Constant)
            {
                return e;
            }
            LambdaExpression lambda = Expression.Lambda(e);
            Delegate fn = lambda.Compile();
            // Passing e.Type keeps the node's static type, so for instance an int? result stays
            // int? instead of object, and the parent node still type-checks.
            return Expression.Constant(fn.DynamicInvoke(null), e.Type);
        }
    }
}
