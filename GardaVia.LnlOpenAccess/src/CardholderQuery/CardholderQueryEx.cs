/*
 * Builds a LINQ query over OpenAccess cardholders. Its fluent builder methods fill a
 * CardholderQueryOptions object and push it to the CardholderQueryProvider after every change.
 * Each builder call changes that object and returns the same instance, so calls can be chained in
 * any order before the query is enumerated. Predicates given to the filter and Include methods are
 * not run locally; QueryTranslator turns them into filter strings that are stored on the options.
 * Enumeration, synchronous or asynchronous, hands the stored Expression to the provider, which
 * runs the query with whatever options it last received.
 */
using GardaVia.Exceptions;
using GardaVia.LnlOpenAccess.CardholderQuery;
using GardaVia.LnlOpenAccess.CardholderQuery.Models;
using GardaVia.LnlOpenAccess.Reflection;
using GardaVia.PacsCmn.LinqProviders;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace GardaVia.LnlOpenAccess.CardholderQuery {

    public class CardholderQueryEx<T> : IOrderedQueryable<T>, IAsyncEnumerable<T>, ICardholderQueryBuilder<T> {
        /// <summary>
        /// Options object this instance edits; the builder methods pass this same reference to the
        /// provider. Every constructor goes through the parameterless one, so a query the provider
        /// builds from an expression starts with fresh default options, and a builder call on it
        /// replaces the provider's options with those.
        /// </summary>
        private CardholderQueryOptions _Options;
        /// <summary>
        /// Upper and lower bounds that SetParallel clamps MaxConcurrency into.
        /// </summary>
        private const int _MaxMaxParallel = 8;
        private const int _MinMaxParallel = 1;

        ///////////////////// 
        // IQueryable<T> Implementation //
        /////////////////////
        public Type ElementType => typeof(Models.Cardholder);
        /// <summary>
        /// Root of the query tree: a constant holding this instance for a fresh query, or the
        /// composed call tree when the provider builds a derived query.
        /// </summary>
        public Expression Expression { get; private set; }
        public IQueryProvider Provider { get; private set; }

        ///////////////////// 
        // Constructors //
        /////////////////////
        protected CardholderQueryEx() {
            _Options = new CardholderQueryOptions();
        }

        protected CardholderQueryEx(OAContext context) : this() {
            Provider = new CardholderQueryProvider(context);
            // Making the instance its own constant expression lets LINQ operators such as Where
            // wrap it and route back to the same provider.
            Expression = Expression.Constant(this);
        }

        protected CardholderQueryEx(OAContext context, int page_size) : this() {
            // The provider caps a page size above OAContext.MAX_PAGE_SIZE at that maximum.
            Provider = new CardholderQueryProvider(context, page_size);
            Expression = Expression.Constant(this);
        }

        protected CardholderQueryEx(OAContext context, Expression expression) : this() {
            Check.NotNull(expression, "expression");

            // Rejects an expression whose type can't be treated as IQueryable<T>, e.g. one typed
            // IQueryable<Badge> for a CardholderQueryEx<Cardholder>.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
                throw new ArgumentOutOfRangeException("expression");

            Provider = new CardholderQueryProvider(context);
            Expression = expression;
        }
        protected CardholderQueryEx(CardholderQueryProvider provider) : this() {
            Check.NotNull(provider, "provider");

            Provider = provider;
            Expression = Expression.Constant(this);
        }

        /// <summary>
        /// Used by CardholderQueryProvider.CreateQuery, which passes itself so the derived query
        /// keeps the same context and page size.
        /// </summary>
        internal CardholderQueryEx(CardholderQueryProvider provider, Expression expression) : this() {
            Check.NotNull(provider, "provider");
            Check.NotNull(expression, "expression");

            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
                throw new ArgumentOutOfRangeException("expression");

            Provider = provider;
            Expression = expression;
        }

        /// <summary>
        /// Always returns a query over Cardholder, whatever T the class is closed with.
        /// </summary>
        public static ICardholderQueryBuilder<Cardholder> Create(OAContext context) {
            return new CardholderQueryEx<Cardholder>(context);
        }

        ///////////////////// 
        // Implementation of ICardholderQueryBuilder<T> //
        /////////////////////
        public ICardholderQueryBuilder<T> HasBadges(bool has = true) {
            // The Has* options are nullable, so calling with false sends an explicit false rather
            // than leaving the flag unset.
            _Options.has_badges = has;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> HasPhoto(bool has = true) {
            _Options.has_photo = has;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> HasSignature(bool has = true) {
            _Options.has_signature = has;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeCardholderFilter(Expression<Func<Cardholder, bool>> predicate) {
            // PartialEval folds the parts of the lambda that don't depend on its parameter, such
            // as captured locals, into constants so the translator sees plain values.
            Expression evaluated = Evaluator.PartialEval(Expression.Quote(predicate));
            // Wraps the predicate in a Where call on a default IQueryable<Cardholder> source,
            // giving QueryTranslator a shape it can translate; only the resulting FilterString is
            // kept, and nothing is executed.
            var expression = Expression.Call(
                null,
                ReflectionCache.Where_TSource_2(typeof(Cardholder)),
                Expression.Default(typeof(IQueryable<Cardholder>)),
                evaluated);
            OpenAccessQueryOptions options = new QueryTranslator().Translate(expression);

            // A later call replaces the earlier filter string rather than combining with it.
            _Options.cardholder_filter = options.FilterString;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> WithCardholderOrBadgeFilter() {
            // Both badge-filter modes also switch the options version from its default 1.2 to 1.3;
            // this one sets sum_badge_filter to true, and the And variant below sets it to false.
            _Options.sum_badge_filter = true;
            _Options.version = "1.3";
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> WithCardholderAndBadgeFilter() {
            _Options.sum_badge_filter = false;
            _Options.version = "1.3";
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeBadges(Expression<Func<Badge, bool>> badgePredicate = null) {
            // With no predicate, any badge_filter set by an earlier call is kept and only the
            // auto-load flag is turned on.
            if (badgePredicate != null) {
                Expression evaluated = Evaluator.PartialEval(Expression.Quote(badgePredicate));
                var expression = Expression.Call(
                    null,
                    ReflectionCache.Where_TSource_2(typeof(Badge)),
                    Expression.Default(typeof(IQueryable<Badge>)),
                    evaluated
                    );
                OpenAccessQueryOptions options = new QueryTranslator().Translate(expression);

                _Options.badge_filter = options.FilterString;
            }
            _Options.auto_load_badge = true;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeMultimedia() {
            _Options.auto_load_multimedia_object = true;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeAccessLevels(Expression<Func<AccessLevel, bool>> predicate = null) {
            if (predicate != null) {
                Expression evaluated = Evaluator.PartialEval(Expression.Quote(predicate));
                var expression = Expression.Call(
                    null,
                    ReflectionCache.Where_TSource_2(typeof(AccessLevel)),
                    Expression.Default(typeof(IQueryable<AccessLevel>)),
                    evaluated
                    );
                OpenAccessQueryOptions options = new QueryTranslator().Translate(expression);
                _Options.access_level_filter = options.FilterString;
            }
            // Loading access levels also turns on badge loading; the Include methods only ever set
            // these flags to true and never clear them.
            _Options.auto_load_access_level = true;
            _Options.auto_load_badge = true;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeReaders(Expression<Func<Reader, bool>> predicate = null) {
            if (predicate != null) {
                Expression evaluated = Evaluator.PartialEval(Expression.Quote(predicate));
                Expression expression = Expression.Call(
                    null,
                    ReflectionCache.Where_TSource_2(typeof(Reader)),
                    Expression.Default(typeof(IQueryable<Reader>)),
                    evaluated
                    );
                OpenAccessQueryOptions options = new QueryTranslator().Translate(expression);
                _Options.reader_filter = options.FilterString;
            }

            // Readers also switch on access levels and badges, the same chain the two timezone
            // methods below set.
            _Options.auto_load_reader = true;
            _Options.auto_load_access_level = true;
            _Options.auto_load_badge = true;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeTimezones() {
            _Options.auto_load_timezone = true;
            _Options.auto_load_access_level = true;
            _Options.auto_load_badge = true;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> IncludeTimezoneIntervals() {
            _Options.auto_load_timezone_interval = true;
            _Options.auto_load_access_level = true;
            _Options.auto_load_badge = true;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> WithAccessLevelList(List<int> levelIds, ListSearchType searchType = ListSearchType.any_of) {
            // The list is stored by reference, so changes the caller makes to it afterwards are
            // seen in the options.
            _Options.access_level_list = levelIds;
            _Options.access_level_search_type = searchType;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> WithReaderList(List<string> readerNames, ListSearchType searchType = ListSearchType.any_of) {
            _Options.reader_name_list = readerNames;
            _Options.reader_name_list_search_type = searchType;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public ICardholderQueryBuilder<T> WithTimezoneList(List<string> timezoneNames, ListSearchType searchType = ListSearchType.any_of) {
            _Options.timezone_name_list = timezoneNames;
            _Options.timezone_name_list_search_type = searchType;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }
        public ICardholderQueryBuilder<T> SetParallel(int maxConcurrency) {
            // Clamps into 1..8: 20 becomes 8, 0 or -3 becomes 1, and 5 stays 5.
            if (maxConcurrency > _MaxMaxParallel) {
                maxConcurrency = _MaxMaxParallel;
            }

            if (maxConcurrency < _MinMaxParallel) {
                maxConcurrency = _MinMaxParallel;
            }
            _Options.MaxConcurrency = maxConcurrency;
            ((CardholderQueryProvider)Provider).SetOptions(_Options);
            return this;
        }

        public Task<PagingMetadata> GetPagingMetadataAsync(CancellationToken cancellationToken = default) {
            CardholderQueryProvider provider = (CardholderQueryProvider)Provider;
            // Passes the current Expression, so any Where already composed on this query is
            // included.
            return provider.GetPagingMetaDataAsync(Expression, cancellationToken);
        }
        public IQueryable<T> ExecuteAsync() {
            // Runs nothing here; the query executes only when it is enumerated.
            return this;
        }

        public IQueryable<T> ExecuteAsync(Expression<Func<T, bool>> predicate) {
            // Queryable.Where calls Provider.CreateQuery<T>, so the result is a new
            // CardholderQueryEx sharing this provider.
            return Queryable.Where(this, predicate);
        }

        ///////////////////// 
        // Implementation of IEnumerable<T> and IEnumerable //
        /////////////////////
        public IEnumerator<T> GetEnumerator() {
            // Synchronous enumeration runs the query through the provider's Execute path.
            return Provider.Execute<IEnumerable<T>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Provider.Execute<IEnumerable>(Expression).GetEnumerator();
        }

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default) {
            // Every constructor that sets a provider uses CardholderQueryProvider, which
            // implements IAsyncQueryProvider; any other provider ends in the error helper.
            if (Provider is IAsyncQueryProvider asyncProvider) {
                return asyncProvider.GetAsyncEnumerable<T>(Expression, cancellationToken).GetAsyncEnumerator(cancellationToken);
            }

            throw GardaVia.PacsCmn.Exceptions.ErrorHelpers.IQueryableNotAsync();
        }

        public override string ToString() {
            // Returns the translated text of the current expression, not the option values.
            return ((CardholderQueryProvider)Provider).GetQueryText(Expression);
        }
    }
}
