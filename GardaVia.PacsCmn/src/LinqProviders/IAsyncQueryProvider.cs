namespace GardaVia.PacsCmn.LinqProviders
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides util methods for querying asynchronously
    /// </summary>
    public interface IAsyncQueryProvider : IQueryProvider
    {
        /// <summary>
        /// Executes the specified expression tree asynchronously.
        /// </summary>
        /// <param name="expression">An expression tree.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation.</param>
        /// <typeparam name="TResult">Type of the return value.</typeparam>
        /// <returns>An <see cref="IAsyncEnumerable{TResult}"/>.</returns>
        IAsyncEnumerable<TResult> GetAsyncEnumerable<TResult>(Expression expression, CancellationToken cancellationToken);

        /// <summary>
        /// Non-generic form returning the result as object.
        /// </summary>
        Task<object> ExecuteAsync(Expression expression, CancellationToken cancellationToken);

        /// <summary>
        /// Executes the expression tree that represents a LINQ to PACS query asynchronously .
        /// </summary>
        /// <param name="expression">An expression tree.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation.</param>
        /// <typeparam name="TResult">Type of the return value.</typeparam>
        /// <returns>A <see cref="Task{TResult}"/>.</returns>
        Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken);
    }
}
