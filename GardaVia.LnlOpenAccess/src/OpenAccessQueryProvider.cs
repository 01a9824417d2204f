/*
 * Executes LINQ queries against an OAContext: query operators build OAQuery<T> objects around an
 * expression, and executing one hands the expression, the context and a page size to
 * OpenAccessQueryContext. Synchronous calls return the result directly. Asynchronous ones get an
 * async sequence and, for a single value, reduce it with an element operator chosen from the
 * expression. The page size is fixed per provider when it is constructed.
 */
namespace GardaVia.LnlOpenAccess
{
    using System;
    using Dasync.Collections;
    using GardaVia.Exceptions;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;
    using GardaVia.PacsCmn.LinqProviders;

    public class OpenAccessQueryProvider : IQueryProvider, IAsyncQueryProvider
    {
        private OAContext _context;
        private int _pageSize;

        internal OpenAccessQueryProvider(OAContext context)
        {
            this._context = context;
            // Without an explicit size, every query of this provider uses DEFAULT_PAGE_SIZE.
            this._pageSize = OAContext.DEFAULT_PAGE_SIZE;
        }

        internal OpenAccessQueryProvider(OAContext context, int page_size)
        {
            this._context = context;
            // Sizes above MAX_PAGE_SIZE are lowered to it; smaller values, zero and negatives
            // included, are kept as given.
            this._pageSize = page_size <= OAContext.MAX_PAGE_SIZE ? page_size : OAContext.MAX_PAGE_SIZE;
        }

        public IQueryable CreateQuery(Expression expression)
        {
            // The element type comes from the expression's type, so the non-generic path can still
            // build a typed OAQuery<T>.
            Type elementType = TypeSystem.GetElementType(expression.Type);
            try
            {
                // Call constructor for OAQuery<> which inherits IQueryable
                return (IQueryable)Activator.CreateInstance(typeof(OAQuery<>).MakeGenericType(elementType), this, expression);
            }

            catch (System.Reflection.TargetInvocationException tiex)
            {
                // Reflection wraps a constructor's exception in TargetInvocationException;
                // rethrowing the inner one lets callers catch the original type.
                throw tiex.InnerException ?? tiex;
            }
        }
        
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new OAQuery<TElement>(this, expression);
        }

        public object Execute(Expression expression)
        {
            Check.NotNull(expression, "expression");
            return OpenAccessQueryContext.Execute(
                expression,
                false,
                this._context, this._pageSize);
        }
        
        public TResult Execute<TResult>(Expression expression)
        {
            Check.NotNull(expression, "expression");
            // The test is on the type's name, so only IEnumerable<T> itself asks for a sequence;
            // List<T> or IQueryable<T> as TResult count as a single result.
            var isEnumerable = (typeof(TResult).Name == "IEnumerable`1");
            return OpenAccessQueryContext.Execute<TResult>(
                expression,
                isEnumerable,
                this._context, this._pageSize);
        }

        public Task<TResult> ExecuteAsync<TResult>(
            Expression expression, CancellationToken cancellationToken)
        {
            Check.NotNull(expression, "expression");
            cancellationToken.ThrowIfCancellationRequested();
            // The query runs as an async sequence first; ExecuteSingleAsync then takes one element
            // from it.
            return ExecuteSingleAsync(
                this.GetAsyncEnumerable<TResult>(expression, cancellationToken),
                expression,
                cancellationToken);
        }

        public Task<object> ExecuteAsync(
            Expression expression, CancellationToken cancellationToken)
        {
            // This path always asks for a non-enumerable result.
            return ExecuteSingleAsync(
                OpenAccessQueryContext.ExecuteAsync<object>(expression, false, this._context, this._pageSize, cancellationToken),
                expression,
                cancellationToken);
        }

        public IAsyncEnumerable<TResult> GetAsyncEnumerable<TResult>(
            Expression expression, CancellationToken cancellationToken)
        {
            Check.NotNull(expression, "expression");
            cancellationToken.ThrowIfCancellationRequested();
            // Async callers may ask for IAsyncEnumerable<T> too, so either name makes the result a
            // sequence.
            var isEnumerable = typeof(TResult).Name == "IEnumerable`1" || typeof(TResult).Name == "IAsyncEnumerable`1";
            
            return OpenAccessQueryContext.ExecuteAsync<TResult>(
                expression,
                isEnumerable,
                this._context, this._pageSize,
                cancellationToken);
        }

        public string GetQueryText(Expression expression)
        {
            // The one-argument Translate applies no page size, so the text shows only what the
            // expression itself sets.
            return new QueryTranslator().Translate(expression).ToString();
        }

        private static Task<TResult> ExecuteSingleAsync<TResult>(
            IAsyncEnumerable<TResult> query,
            Expression queryRoot,
            CancellationToken cancellationToken)
        {
            return GetAsyncElementFunction<TResult>(queryRoot)(
                query,
                cancellationToken);
        }

        private static Func<IAsyncEnumerable<TResult>, CancellationToken, Task<TResult>> GetAsyncElementFunction<TResult>(
            Expression queryRoot)
        {
            LinqReflectionHelpers.SequenceMethod sequenceMethod;
            // The element operator depends on which sequence method LinqReflectionHelpers finds in
            // the expression.
            if (LinqReflectionHelpers.TryGetSequenceMethod(queryRoot, true, out sequenceMethod))
            {
                switch (sequenceMethod)
                {
                    case LinqReflectionHelpers.SequenceMethod.First:
                    case LinqReflectionHelpers.SequenceMethod.FirstPredicate:
                        {
                            return (sequence, cancelationToken) => sequence.FirstAsync(cancelationToken).AsTask();
                        }

                    case LinqReflectionHelpers.SequenceMethod.FirstOrDefault:
                    case LinqReflectionHelpers.SequenceMethod.FirstOrDefaultPredicate:
                        {
                            return (sequence, cancelationToken) => sequence.FirstOrDefaultAsync(cancelationToken).AsTask();
                        }

                    case LinqReflectionHelpers.SequenceMethod.Single:
                    case LinqReflectionHelpers.SequenceMethod.SinglePredicate:
                        {
                            return (sequence, cancelationToken) => sequence.SingleOrDefaultAsync(cancelationToken).AsTask();
                        }
                }
            }
            
            // When no method is found, or it is none of the listed ones, the first element is
            // returned, or the default of TResult for an empty sequence.
            return (sequence, cancelationToken) => sequence.FirstOrDefaultAsync(cancelationToken).AsTask();
        }
    }
}
