/*
 * Holds the generic definition of one Queryable.Where overload, found once, and closes it over an
 * element type on request.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GardaVia.LnlOpenAccess.Reflection
{
    /// <summary>
    /// Queryable methods looked up once.
    /// </summary>
    internal static class ReflectionCache
    {
        /// <summary>
        /// Both Where overloads take two parameters, but this one's lambda is Func&lt;TSource,
        /// bool&gt; with two type arguments, unlike the indexed Func&lt;TSource, int, bool&gt;.
        /// Single throws on first use of the class if this does not match exactly one method.
        /// </summary>
        private static readonly MethodInfo _whereTSource2 = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == nameof(Queryable.Where)
                && m.GetParameters().Length == 2
                && m.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);

        /// <summary>
        /// Queryable.Where&lt;TSource&gt;(IQueryable&lt;TSource&gt;, Expression&lt;Func&lt;TSource, bool&gt;&gt;) for the given TSource.
        /// </summary>
        internal static MethodInfo Where_TSource_2(Type source)
        {
            // Each call builds a closed method, e.g. Where<T> for typeof(T).
            return _whereTSource2.MakeGenericMethod(source);
        }
    }
}
