/*
 * Runs LINQ queries over C-CURE objects by splitting each expression between the server and
 * memory. ExecuteAsync first walks the expression with a QueryRewriter that has no replacement,
 * only to find this provider's root query and the Where calls chained straight onto it.
 * WhereClauseTranslator then turns those predicates into one filter, and the context's web client
 * fetches the matching rows with a copy of the options. A second QueryRewriter puts an in-memory
 * IQueryable of those rows in place of the root and drops the Where calls already sent, and LINQ
 * to Objects runs what is left. Every Execute overload and GetAsyncEnumerable end in that one
 * method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GardaVia.CCure.LinqProvider;
using GardaVia.PacsCmn.LinqProviders;
using log4net;
using Newtonsoft.Json;

namespace GardaVia.CCure
{
    /// <summary>
    /// Runs CCureQuery&lt;T&gt; against Objects/GetAllWithCriteria. The Where predicates that sit
    /// directly on the query are translated into one where clause (joined with AND, after the
    /// options' own FilterString) and the server type comes from the class's CCureType. The rows
    /// that come back are read as the class (an interface is mapped to its CCure class), and the
    /// rest of the expression runs over them in memory.
    /// </summary>
    public class CCureQueryProvider : IAsyncQueryProvider
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly CCureContext _context;
        private readonly CCureQueryOptions _options;

        internal CCureQueryProvider(CCureContext context, CCureQueryOptions options)
        {
            _context = context;
            // A null options argument becomes the defaults. The provider only reads this instance:
            // each execution sets TypeFullName and FilterString on the object returned by Copy,
            // not on this one.
            _options = options ?? new CCureQueryOptions();
        }

        public IQueryable CreateQuery(Expression expression)
        {
            Type elementType = GetElementType(expression.Type);
            try
            {
                // The CCureQuery<T> constructor is reached with NonPublic binding flags. The
                // element type comes from the expression's own sequence type, so a non-generic
                // caller still gets a query of the right T.
                return (IQueryable)Activator.CreateInstance(typeof(CCureQuery<>).MakeGenericType(elementType),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this, expression }, null);
            }
            catch (TargetInvocationException tiex)
            {
                // Reflection wraps any exception the constructor throws, and the inner one is
                // rethrown so callers see the constructor's own error.
                throw tiex.InnerException ?? tiex;
            }
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new CCureQuery<TElement>(this, expression);
        }

        public object Execute(Expression expression)
        {
            // Blocks on the async path. The result is either the in-memory IQueryable of rows or a
            // scalar, exactly as ExecuteAsync returns it.
            return ExecuteAsync(expression, CancellationToken.None).GetAwaiter().GetResult();
        }

        public TResult Execute<TResult>(Expression expression)
        {
            // The cast throws InvalidCastException when the object from Execute is not a TResult.
            return (TResult)Execute(expression);
        }

        public async Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken)
        {
            return (TResult)await ExecuteAsync(expression, cancellationToken);
        }

        /// <summary>
        /// The elements of a sequence result, or the single value of a scalar one (First, Count...).
        /// </summary>
        public async IAsyncEnumerable<TResult> GetAsyncEnumerable<TResult>(Expression expression, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var result = await ExecuteAsync(expression, cancellationToken);
            // An IQueryable result from ExecuteAsync is enumerated row by row. A scalar, such as
            // the int from Count, is not an IEnumerable<TResult>, so it is yielded once as the
            // only item.
            if (result is IEnumerable<TResult> rows)
            {
                foreach (var row in rows)
                    yield return row;
            }
            else
            {
                yield return (TResult)result;
            }
        }

        public async Task<object> ExecuteAsync(Expression expression, CancellationToken cancellationToken)
        {
            // With a null replacement the rewriter leaves the tree as it is, and only Root and
            // Predicates are used from this pass.
            var finder = new QueryRewriter(this, null);
            finder.Visit(expression);
            // Root stays null when no constant in the tree is an IQueryable whose Provider is this
            // instance.
            if (finder.Root == null)
                throw new InvalidOperationException("The expression does not start from a CCureQuery of this provider.");

            Type elementType = finder.Root.ElementType;
            // Rows are deserialized as a concrete class, so an interface or abstract element type
            // is mapped to the class that implements it. That class must carry a CCureType
            // attribute whose Name is sent as the server type.
            Type implementationType = elementType.IsInterface || elementType.IsAbstract
                ? CCureApiClassHelper.GetPacsInterfaceImplementationType(elementType)
                : elementType;
            var ccureType = CCureTypeAttribute.GetAttribute(implementationType);
            if (ccureType == null)
                throw new InvalidOperationException("Cannot query " + implementationType.Name + ": it has no CCureType attribute.");

            var clauses = new List<string>();
            // The options' own filter goes first, ahead of the translated predicates.
            if (!string.IsNullOrWhiteSpace(_options.FilterString))
                clauses.Add(_options.FilterString);
            var translator = new WhereClauseTranslator(implementationType);
            // The rewriter meets the outermost Where first; the server gets them innermost first.
            foreach (var predicate in Enumerable.Reverse(finder.Predicates))
            {
                var clause = translator.Translate(predicate);
                // An empty clause comes from a predicate such as x => true and adds no condition.
                if (!string.IsNullOrEmpty(clause))
                    clauses.Add(clause);
            }

            var options = _options.Copy();
            options.TypeFullName = ccureType.Name;
            // With FilterString "A = 1" and .Where(x => x.B > 2), the server gets "(A = 1) AND (B
            // > 2)". A single clause is sent without parentheses, and with no clauses string.Join
            // gives an empty filter.
            options.FilterString = clauses.Count == 1 ? clauses[0] : string.Join(" AND ", clauses.Select(c => "(" + c + ")"));

            // Cancellation is checked here, once, just before the request is made.
            cancellationToken.ThrowIfCancellationRequested();
            log.Debug($"Querying {ccureType.Name} where [{options.FilterString}]");
            string json = await _context.WebClient.Get(options);

            // The list is typed by the original query's element type, which may be an interface,
            // so the rewritten expression still type-checks. The deserialized rows are of the
            // implementing class and are added one by one.
            var rows = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            // An empty or whitespace response is read as an empty array, which gives zero rows
            // rather than null.
            var parsed = (IEnumerable)JsonConvert.DeserializeObject(string.IsNullOrWhiteSpace(json) ? "[]" : json, typeof(List<>).MakeGenericType(implementationType));
            foreach (var row in parsed)
                rows.Add(row);

            IQueryable rowQuery = Queryable.AsQueryable(rows);
            // The replacement constant is typed IQueryable<elementType>, matching the root it
            // stands in for, so the Queryable calls above it keep their generic arguments.
            var inMemory = new QueryRewriter(this, Expression.Constant(rowQuery, typeof(IQueryable<>).MakeGenericType(elementType))).Visit(expression);
            // A result that is still a query, such as after Select or OrderBy, becomes a lazy
            // IQueryable over the rows. Anything else, such as First or Count, is computed now.
            return typeof(IQueryable).IsAssignableFrom(inMemory.Type) ? rowQuery.Provider.CreateQuery(inMemory) : rowQuery.Provider.Execute(inMemory);
        }

        /// <summary>
        /// For an IQueryable&lt;T&gt; type, it finds IEnumerable&lt;T&gt; among the interfaces and
        /// returns T. A type that implements no IEnumerable&lt;&gt; is returned as it is.
        /// </summary>
        private static Type GetElementType(Type seqType)
        {
            if (seqType.IsGenericType && seqType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return seqType.GetGenericArguments()[0];
            var enumerable = seqType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? seqType : enumerable.GetGenericArguments()[0];
        }

        /// <summary>
        /// Finds the query root and the Where predicates directly on it (a Where after Take, Skip
        /// or another operator stays in memory). With a replacement it also drops those Where
        /// calls and puts the replacement in place of the root.
        /// </summary>
        private class QueryRewriter : ExpressionVisitor
        {
            private readonly CCureQueryProvider _provider;
            private readonly Expression _replacement;

            internal QueryRewriter(CCureQueryProvider provider, Expression replacement)
            {
                _provider = provider;
                _replacement = replacement;
            }

            /// <summary>
            /// The query whose constant was visited; ExecuteAsync takes the element type from it.
            /// </summary>
            internal IQueryable Root { get; private set; }

            /// <summary>
            /// Filled outermost first: root.Where(a).Where(b) gives [b, a], which ExecuteAsync
            /// reverses.
            /// </summary>
            internal List<LambdaExpression> Predicates { get; } = new List<LambdaExpression>();

            protected override Expression VisitMethodCall(MethodCallExpression m)
            {
                // Returning the visited source instead of m is what removes this Where from the
                // rewritten tree. The first, replacement-free pass rewrites too, but its result is
                // discarded.
                if (IsServerWhere(m))
                {
                    Predicates.Add((LambdaExpression)StripQuotes(m.Arguments[1]));
                    return Visit(m.Arguments[0]);
                }
                return base.VisitMethodCall(m);
            }

            protected override Expression VisitConstant(ConstantExpression c)
            {
                if (c.Value is IQueryable q && q.Provider == _provider)
                {
                    Root = q;
                    // With no replacement, the constant is returned unchanged.
                    return _replacement ?? c;
                }
                return base.VisitConstant(c);
            }

            private bool IsServerWhere(Expression e)
            {
                // Only Queryable.Where with a one-parameter lambda qualifies. The indexed overload
                // (x, i) therefore stays in memory, and so does every Where above it, since each
                // source in the chain must itself be the root or a qualifying Where.
                return e is MethodCallExpression m && m.Method.DeclaringType == typeof(Queryable) && m.Method.Name == "Where"
                    && ((LambdaExpression)StripQuotes(m.Arguments[1])).Parameters.Count == 1
                    && (IsRoot(m.Arguments[0]) || IsServerWhere(m.Arguments[0]));
            }

            private bool IsRoot(Expression e)
            {
                return e is ConstantExpression c && c.Value is IQueryable q && q.Provider == _provider;
            }

            private static Expression StripQuotes(Expression e)
            {
                // Queryable operators hold their lambdas inside Quote nodes, and unwrapping them
                // gives the LambdaExpression.
                while (e.NodeType == ExpressionType.Quote)
                    e = ((UnaryExpression)e).Operand;
                return e;
            }
        }
    }
}
