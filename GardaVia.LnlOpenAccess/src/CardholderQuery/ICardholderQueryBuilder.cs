/*
 * Defines a fluent builder for querying cardholder data as T. Every filter and include method
 * returns the builder, so calls chain. A chain ends either in GetPagingMetadataAsync, which
 * returns paging totals as a Task, or in ExecuteAsync, which returns an IQueryable of T.
 * ListSearchType sets how a list filter matches its names or ids.
 */
using GardaVia.LnlOpenAccess.CardholderQuery.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace GardaVia.LnlOpenAccess.CardholderQuery
{
    public interface ICardholderQueryBuilder<T>
    {
        ICardholderQueryBuilder<T> HasBadges(bool has = true);
        ICardholderQueryBuilder<T> HasPhoto(bool has = true);
        ICardholderQueryBuilder<T> HasSignature(bool has = true);
        ICardholderQueryBuilder<T> IncludeBadges(Expression<Func<Badge, bool>> badgePredicate = null);
        ICardholderQueryBuilder<T> IncludeMultimedia();
        ICardholderQueryBuilder<T> IncludeAccessLevels(Expression<Func<AccessLevel, bool>> predicate = null);
        ICardholderQueryBuilder<T> IncludeReaders(Expression<Func<Reader, bool>> predicate = null);
        ICardholderQueryBuilder<T> IncludeTimezones();
        ICardholderQueryBuilder<T> IncludeTimezoneIntervals();
        /// <summary>
        /// Each list filter uses any_of matching unless a search type is passed, and each takes its
        /// list as ids or names as declared.
        /// </summary>
        ICardholderQueryBuilder<T> WithAccessLevelList(List<int> levelIds, ListSearchType searchType =ListSearchType.any_of);
        ICardholderQueryBuilder<T> WithReaderList(List<string> readerNames, ListSearchType searchType = ListSearchType.any_of);
        ICardholderQueryBuilder<T> WithTimezoneList(List<string> timezoneNames, ListSearchType searchType = ListSearchType.any_of);
        Task<PagingMetadata> GetPagingMetadataAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// ExecuteAsync returns an IQueryable rather than a Task, so its result is composed or
        /// enumerated instead of awaited; the overload below also takes a predicate over T.
        /// </summary>
        IQueryable<T> ExecuteAsync();
        IQueryable<T> ExecuteAsync(Expression<Func<T, bool>> predicate);
        ICardholderQueryBuilder<T> IncludeCardholderFilter(Expression<Func<Cardholder, bool>> predicate);
        ICardholderQueryBuilder<T> WithCardholderOrBadgeFilter();
        ICardholderQueryBuilder<T> WithCardholderAndBadgeFilter();
        ICardholderQueryBuilder<T> SetParallel(int maxConcurrency);
    }

    /// <summary>
    /// Members start at 1, so default(ListSearchType), which is 0, matches no named member.
    /// </summary>
    public enum ListSearchType
    {
        any_of=1,
        none_of=2,
        all_of=3,
        exactly=4
    }
}
