using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using GardaVia.Exceptions;
using GardaVia.PacsCmn.LinqProviders;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// A LINQ query over the instances of one OpenAccess class. Nothing is requested until it is
    /// enumerated (synchronously, or asynchronously through the provider's IAsyncQueryProvider).
    /// </summary>
    public class OAQuery<T> : IOrderedQueryable<T>, IAsyncEnumerable<T>
    {
        public Type ElementType => typeof(T);
        public Expression Expression { get; private set; }
        public IQueryProvider Provider { get; private set; }

        public OAQuery(OAContext context)
        {
            Provider = new OpenAccessQueryProvider(context);
            // The root expression is this query itself; LINQ operators applied later wrap it.
            Expression = Expression.Constant(this);
        }

        /// <summary>
        /// Used by the provider's CreateQuery to wrap operator expressions.
        /// </summary>
        public OAQuery(OpenAccessQueryProvider provider, Expression expression)
        {
            Check.NotNull(provider, "provider");
            Check.NotNull(expression, "expression");

            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
                throw new ArgumentOutOfRangeException("expression");

            Provider = provider;
            Expression = expression;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Provider.Execute<IEnumerable<T>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            return ((IAsyncQueryProvider)Provider).GetAsyncEnumerable<T>(Expression, cancellationToken).GetAsyncEnumerator(cancellationToken);
        }

        public override string ToString()
        {
            return ((OpenAccessQueryProvider)Provider).GetQueryText(Expression);
        }
    }
}
