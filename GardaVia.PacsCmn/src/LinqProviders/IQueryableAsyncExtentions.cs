/*
 * Async LINQ terminators that pass the query expression to the source's IAsyncQueryProvider
 * instead of enumerating it synchronously. ToListAsync collects what GetAsyncEnumerable yields.
 * FirstOrDefaultAsync wraps the expression in a Queryable.FirstOrDefault call and runs it with
 * ExecuteAsync. Both go through GetProvider first.
 */
namespace GardaVia.PacsCmn.LinqProviders
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;
    using GardaVia.PacsCmn.Exceptions;

    /// <summary>
    /// Async forms of the LINQ operators, run through the query's IAsyncQueryProvider.
    /// </summary>
    public static class IQueryableAsyncExtentions
    {
        public static async Task<List<T>> ToListAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default)
        {
            var list = new List<T>();
            // The token reaches both the provider and the enumerator, the latter through
            // WithCancellation.
            await foreach (var item in GetProvider(source).GetAsyncEnumerable<T>(source.Expression, cancellationToken).WithCancellation(cancellationToken))
            {
                list.Add(item);
            }

            return list;
        }

        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default)
        {
            // With one argument this binds the overload without a predicate, and an empty result
            // gives default(T).
            var call = Expression.Call(typeof(Queryable), nameof(Queryable.FirstOrDefault), new[] { typeof(T) }, source.Expression);
            return GetProvider(source).ExecuteAsync<T>(call, cancellationToken);
        }

        private static IAsyncQueryProvider GetProvider<T>(IQueryable<T> source)
        {
            // The source must itself be an IAsyncEnumerable<T> and its provider an
            // IAsyncQueryProvider; otherwise ErrorHelpers supplies the exception that is thrown.
            if (!(source is IAsyncEnumerable<T>))
            {
                throw ErrorHelpers.IQueryableNotAsync();
            }

            return source.Provider as IAsyncQueryProvider ?? throw ErrorHelpers.IQueryProviderNotAsync();
        }
    }
}
