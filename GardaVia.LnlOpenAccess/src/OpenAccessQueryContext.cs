using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GardaVia.PacsCmn.Attributes;
using Dasync.Collections;
using Flurl;
using log4net;
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
	/// <summary>
	/// Provides a QueryProvider that can be used with IQueryable collections
	/// </summary>
	public class OpenAccessQueryContext
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

		/// <summary>
		/// Returns typeless query results
		/// </summary>
		/// <param name="expression"></param>
		/// <param name="isEnumerable"></param>
		/// <param name="context"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		internal static object Execute(Expression expression, bool isEnumerable, OAContext context, int pageSize)
		{
			return new object();

		}

		/// <summary>
		/// Executes a query against the Open Access API and returns the results
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="expression"></param>
		/// <param name="isEnumerable"></param>
		/// <param name="context"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		internal static T Execute<T>(Expression expression, bool isEnumerable, OAContext context, int pageSize)
		{
			expression = Evaluator.PartialEval(expression);
			OpenAccessQueryOptions queryOptions = new QueryTranslator().Translate(expression, pageSize);
			// For enumerable results T is the collection type, so its first generic argument is
			// the element type used for the API class name and parsing.
			var typeObj = isEnumerable ? typeof(T).GenericTypeArguments[0]  : typeof(T);
			if (typeObj.IsInterface || typeObj.IsAbstract)
				typeObj = OaClassMapper.GetPacsInterfaceImplementationType(typeObj);

			string className = LnlClass.GetLnlClass(typeObj);
			var apiUrl = context.ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
				.SetQueryParam("type_name", className);

			var uri = OaConverters.AddQueryOptions(apiUrl, queryOptions);

			string json = context.WebClient.Get(uri).Result;


			// Parse is generic over the element type, which is only known at run time here, so it
			// is bound through reflection.
			MethodInfo genericParse = typeof(OaDeserializer).GetMethod(nameof(OaDeserializer.Parse));
			MethodInfo genMethod = genericParse.MakeGenericMethod(typeObj);

			var res = genMethod.Invoke(null, new[] { json });
			var resType = res.GetType();
			var vals = resType.GetProperty("item_list").GetValue(res);
			

			// A single-result query reads only the first page; FirstOrDefault returns default when
			// AllowNullReturn is set, otherwise First throws on an empty page.
			if (!isEnumerable)
			{
				if (expression is MethodCallExpression call && call.Method.Name.StartsWith("Single"))
					return queryOptions.AllowNullReturn ? (vals as IEnumerable<T>).SingleOrDefault() : (vals as IEnumerable<T>).Single();
				if (queryOptions.AllowNullReturn)
					return (vals as IEnumerable<T>).FirstOrDefault();
				else
					return (vals as IEnumerable<T>).First();																											   
			}

			int totalPages = (int) resType.GetProperty("total_pages").GetValue(res);
			int pageNumber = (int) resType.GetProperty("page_number").GetValue(res);

			int endPage = totalPages;
			// With StartPage 1 and EndPage 3 out of 10 total pages, endPage is 1 + 3 - 1 = 3, so
			// pages 2 and 3 are fetched. EndPage at or above totalPages leaves every page, and the
			// last page is never past totalPages.
			if (queryOptions.EndPage != null && queryOptions.EndPage > 0 && queryOptions.EndPage < totalPages)
				endPage = Math.Min(queryOptions.StartPage + (int) queryOptions.EndPage - 1, totalPages);

			var listType = typeof(List<>);
			var listOfGeneric = listType.MakeGenericType(typeObj);
			var list = Activator.CreateInstance(listOfGeneric, new[] {vals});
			var mi = listOfGeneric.GetMethod("AddRange");
			var lstLock = new object();
			// Pages after the first are fetched on up to four threads; each page's items are kept
			// by page number and appended in page order afterwards, so the merged list keeps the
			// server's order. The first page's items seed the list.
			var pages = new object[endPage + 1];
			System.Threading.Tasks.Parallel.For((pageNumber + 1), endPage + 1,
				new ParallelOptions {MaxDegreeOfParallelism = 4}, p =>
				{
					//can't modify queryOptions
					var nextQueryOptions = new OpenAccessQueryOptions
					{
						AllowNullReturn = queryOptions.AllowNullReturn,
						FilterString = queryOptions.FilterString,
						OrderByString = queryOptions.OrderByString,
						PageNumber = p,
						PageSize = queryOptions.PageSize,
						ReturnSingle = queryOptions.ReturnSingle
					};


					_log.Debug($"Requesting page [{nextQueryOptions.PageNumber}] of [{totalPages}] for type [{className}]");
					var pageApiUrl = context.ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
						.SetQueryParam("type_name", className);
					var pageUri = OaConverters.AddQueryOptions(pageApiUrl, nextQueryOptions);
					var pageJson = context.WebClient.Get(pageUri).Result;

					var innerRes = genMethod.Invoke(null, new[] { pageJson });

					var innerVals = resType.GetProperty("item_list").GetValue(innerRes);

					lock (lstLock)
						pages[p] = innerVals;
				});
			for (int p = pageNumber + 1; p <= endPage; p++)
				mi.Invoke(list, new[] {pages[p]});
			return (T) list;
		}

		/// <summary>
		/// Executes a query against the Open Access API and returns the results
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="expression"></param>
		/// <param name="isEnumerable"></param>
		/// <param name="context"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		internal static IAsyncEnumerable<T> ExecuteAsync<T>(Expression expression, bool isEnumerable, OAContext context, int pageSize, CancellationToken cancellationToken)
		{
			expression = Evaluator.PartialEval(expression);
			OpenAccessQueryOptions queryOptions = new QueryTranslator().Translate(expression, pageSize);
			var typeObj = isEnumerable ? typeof(T).GenericTypeArguments[0]  : typeof(T);
			if (typeObj.IsInterface || typeObj.IsAbstract)
				typeObj = OaClassMapper.GetPacsInterfaceImplementationType(typeObj);

			string className = LnlClass.GetLnlClass(typeObj);
			var apiUrl = context.ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
				.SetQueryParam("type_name", className);

			var uri = OaConverters.AddQueryOptions(apiUrl, queryOptions);

			
			// Nothing is requested until the sequence is enumerated; each enumeration repeats the
			// requests from the first page.
			return new AsyncEnumerable<T>(async yield =>
			{
				MethodInfo genericParse = typeof(OaDeserializer).GetMethod(nameof(OaDeserializer.Parse));
				MethodInfo genMethod = genericParse.MakeGenericMethod(typeObj);
				string json = await context.WebClient.Get(uri);

				var res = genMethod.Invoke(null, new[] { json });
				var resType = res.GetType();
				var retList = resType.GetProperty("item_list")?.GetValue(res) as IReadOnlyList<T>;

				int totalPages = (int) resType.GetProperty("total_pages").GetValue(res);
				int pageNumber = (int) resType.GetProperty("page_number").GetValue(res);

				// Unlike the synchronous path this bound is exclusive: 10 total pages gives
				// endPage 11, and StartPage 1 with EndPage 3 gives 4, so pages 2 and 3 follow the
				// first. It never passes totalPages + 1.
				int endPage = totalPages + 1;
				if (queryOptions.EndPage != null && queryOptions.EndPage > 0 && queryOptions.EndPage < totalPages)
					endPage = Math.Min(queryOptions.StartPage + (int) queryOptions.EndPage, totalPages + 1);

				foreach(T next in retList)
					await yield.ReturnAsync(next);

				// An empty first page ends the stream without requesting further pages.
				if (retList.Count == 0)
				{
					yield.Break();
					return;
				}
				
				var qryLock = new object();
				for (int p = (pageNumber+1); p < endPage; p++)
				{
					// Cancellation is checked only before each page request, so items already
					// yielded from the current page are not withdrawn.
					string pageJson = await GetNextPageAsync(qryLock, className, context, queryOptions, p, cancellationToken);


					var innerRes = genMethod.Invoke(null, new[] { pageJson });

					var rets = resType.GetProperty("item_list").GetValue(innerRes) as IReadOnlyList<T>;

					// An empty page stops the stream even if totalPages promised more.
					if (rets.Count == 0)
					{
						yield.Break();
						return;
					}
					foreach (var ret in rets)
						await yield.ReturnAsync(ret);
				}

			});



		}

		private static async Task<string> GetNextPageAsync(object qryLock, string className, OAContext context, OpenAccessQueryOptions queryOptions, int pageNumber, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			//Not the best way to write this probably. It's just to ensure
			// PageNumber isn't changed before we are done reading
			// from this iteration
			Url uri;
			// This mutates the caller's shared queryOptions, so the lock keeps PageNumber fixed
			// until the URL for this page is built.
			lock (qryLock)
			{
				queryOptions.PageNumber = pageNumber;
				var apiUrl = context.ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
					.SetQueryParam("type_name", className);
				uri = OaConverters.AddQueryOptions(apiUrl, queryOptions);
			}

			return await context.WebClient.Get(uri);
		}
	}
}
