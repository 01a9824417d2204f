using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace GardaVia.CCure
{
    /// <summary>
    /// A LINQ query over one C-CURE object type. Where predicates go to the server as its where
    /// clause (see CCureQueryProvider); everything else (First, Single, Any, OrderBy, Select...)
    /// runs in memory over the rows that come back. Nothing is sent until it is enumerated or
    /// executed, and every enumeration queries again.
    /// </summary>
    public class CCureQuery<T> : IOrderedQueryable<T>, IAsyncEnumerable<T>
    {
        public CCureQuery(CCureContext context) : this(context, null)
        {
        }

        public CCureQuery(CCureContext context, CCureQueryOptions options)
        {
            Provider = new CCureQueryProvider(context, options);
            Expression = Expression.Constant(this);
        }

        internal CCureQuery(CCureQueryProvider provider, Expression expression)
        {
            Provider = provider;
            Expression = expression;
        }

        public Type ElementType => typeof(T);

        public Expression Expression { get; }

        public IQueryProvider Provider { get; }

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
            return ((CCureQueryProvider)Provider).GetAsyncEnumerable<T>(Expression, cancellationToken).GetAsyncEnumerator(cancellationToken);
        }
    }
}
