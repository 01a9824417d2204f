/*
 * Acts as the LINQ and async query provider for cardholder queries and carries the context, the
 * page size and the options last set by CardholderQueryEx. Composing operators calls CreateQuery,
 * which wraps the new expression in another CardholderQueryEx sharing this provider. Execution,
 * whether synchronous, streaming or single-result, is handed to CardholderQueryLinqContext along
 * with these settings. Single-result async calls stream the sequence and take the element with an
 * async terminal chosen from the expression's root LINQ method.
 */
using Dasync.Collections;
using GardaVia.Exceptions;
using GardaVia.LnlOpenAccess.CardholderQuery.Models;
using GardaVia.PacsCmn.LinqProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GardaVia.LnlOpenAccess.CardholderQuery {

    public class CardholderQueryProvider : IAsyncQueryProvider {
        private readonly OAContext _Context;
        private int _PageSize;
        private CardholderQueryOptions _Options = new CardholderQueryOptions();

        internal CardholderQueryProvider(OAContext context) {
            _Context = context;
            _PageSize = OAContext.DEFAULT_PAGE_SIZE;
        }

        internal CardholderQueryProvider(OAContext context, int pageSize) {
            _Context = context;
            // Caps a request above MAX_PAGE_SIZE at that maximum; smaller values are kept as
            // given.
            _PageSize = (pageSize <= OAContext.MAX_PAGE_SIZE ? pageSize : OAContext.MAX_PAGE_SIZE);
        }

        internal void SetOptions(CardholderQueryOptions opts) {
            // Stores the reference, not a copy, so later edits made by the query builder are seen
            // without another call.
            _Options = opts;
        }

        public Task<PagingMetadata> GetPagingMetaDataAsync(Expression expression, CancellationToken cancellationToken) {
            return CardholderQueryLinqContext.GetPagingMetadataAsync(expression, this._Context, this._Options, this._PageSize, cancellationToken);
        }

        public IQueryable CreateQuery(Expression expression) {
            Check.NotNull(expression, nameof(expression));

            // The element type comes from the expression, e.g. IQueryable<Cardholder> gives
            // Cardholder, and the wrapper is closed over that type.
            Type elementType = TypeSystem.GetElementType(expression.Type);
            try {
                return (IQueryable)Activator.CreateInstance(
                    typeof(CardholderQueryEx<>).MakeGenericType(elementType),
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new object[] { this, expression },
                    null);
            } catch (TargetInvocationException tie) {
                // Unwraps the reflection wrapper so callers see the constructor's own exception,
                // such as the type check's ArgumentOutOfRangeException.
                throw tie.InnerException ?? tie;
            }
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) {
            Check.NotNull(expression, nameof(expression));

            return new CardholderQueryEx<TElement>(this, expression);
        }

        public Task<object> ExecuteAsync(Expression expression, CancellationToken cancellationToken) {
            Check.NotNull(expression, nameof(expression));
            cancellationToken.ThrowIfCancellationRequested();

            var query = CardholderQueryLinqContext.ExecuteAsync<object>(expression, this._Context, this._Options, this._PageSize, cancellationToken);
            // The streamed query is reduced to one value by the async terminal that matches the
            // expression's root method.
            return ExecuteSingleAsync(query, expression, cancellationToken);
        }

        public Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken) {
            Check.NotNull(expression, nameof(expression));
            cancellationToken.ThrowIfCancellationRequested();

            var query = GetAsyncEnumerable<TResult>(expression, cancellationToken);
            return ExecuteSingleAsync(query, expression, cancellationToken);
        }

        public IAsyncEnumerable<TResult> GetAsyncEnumerable<TResult>(Expression expression, CancellationToken cancellationToken) {
            Check.NotNull(expression, nameof(expression));
            cancellationToken.ThrowIfCancellationRequested();

            // Kick off the query
            return CardholderQueryLinqContext.ExecuteAsync<TResult>(expression, this._Context, this._Options, this._PageSize, cancellationToken);
        }

        public object Execute(Expression expression) {
            Check.NotNull(expression, nameof(expression));
            return CardholderQueryLinqContext.Execute(expression, false, this._Context, this._PageSize);
        }

        public TResult Execute<TResult>(Expression expression) {
            Check.NotNull(expression, nameof(expression));
            // Compares type names, so only the generic IEnumerable<T> counts as enumerable; the
            // non-generic IEnumerable's name does not match.
            var isEnumerable = typeof(TResult).Name == "IEnumerable`1";
            return CardholderQueryLinqContext.Execute<TResult>(expression, isEnumerable, this._Context, this._Options, this._PageSize);
        }

        public string GetQueryText(Expression expression) {
            // Translates the expression alone, so options such as the auto-load flags are not part
            // of the text.
            return new QueryTranslator().Translate(expression).ToString();
        }

        private static Task<TResult> ExecuteSingleAsync<TResult>(IAsyncEnumerable<TResult> query, Expression queryRoot, CancellationToken cancellationToken)
            => GetAsyncElementFunction<TResult>(queryRoot)(query, cancellationToken);

        private static Func<IAsyncEnumerable<TResult>, CancellationToken, Task<TResult>> GetAsyncElementFunction<TResult>(Expression queryRoot) {
            // Recognized methods map to FirstAsync, FirstOrDefaultAsync or SingleOrDefaultAsync;
            // anything else, including a root with no recognized method, falls back to
            // FirstOrDefaultAsync, which yields default on an empty sequence.
            if (LinqReflectionHelpers.TryGetSequenceMethod(queryRoot, true, out LinqReflectionHelpers.SequenceMethod sequenceMethod)) {
                return sequenceMethod switch {
                    LinqReflectionHelpers.SequenceMethod.First or LinqReflectionHelpers.SequenceMethod.Last => (sequence, cancellationToken) => sequence.FirstAsync(cancellationToken).AsTask(),
                    LinqReflectionHelpers.SequenceMethod.FirstOrDefault or LinqReflectionHelpers.SequenceMethod.LastOrDefault => (sequence, cancellationToken) => sequence.FirstOrDefaultAsync(cancellationToken).AsTask(),
                    LinqReflectionHelpers.SequenceMethod.SingleOrDefault or LinqReflectionHelpers.SequenceMethod.ElementAtOrDefault => (sequence, cancellationToken) => sequence.SingleOrDefaultAsync(cancellationToken).AsTask(),
                    _ => (sequence, cancellationToken) => sequence.FirstOrDefaultAsync(cancellationToken).AsTask(),
                };
            } else {
                return (sequence, cancellationToken) => sequence.FirstOrDefaultAsync(cancellationToken).AsTask();
            }
        }
    }
}
