/*
 * Works out the element type of a sequence type by searching the type, its generic arguments, its
 * interfaces and its base types for an IEnumerable<T>.
 */
using System;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Finds the element type of a sequence type (IQueryable&lt;T&gt;, IEnumerable&lt;T&gt;, arrays).
    /// </summary>
    internal static class TypeSystem
    {
        /// <summary>
        /// Returns the type itself when it is not a sequence.
        /// </summary>
        internal static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);
            if (ienum == null)
            {
                // A non-sequence type, string included, comes back unchanged.
                return seqType;
            }
            return ienum.GetGenericArguments()[0];
        }

        private static Type FindIEnumerable(Type seqType)
        {
            // String is excluded so that it is not treated as a sequence of char.
            if (seqType == null || seqType == typeof(string))
            {
                return null;
            }
            if (seqType.IsArray)
            {
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            }
            // For a generic type, each type argument is tried in turn. List<T> gives
            // IEnumerable<T> from its only argument, while Dictionary<K, V> matches neither K nor
            // V and is found through its interfaces as KeyValuePair<K, V>.
            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }
            foreach (Type iface in seqType.GetInterfaces())
            {
                Type ienum = FindIEnumerable(iface);
                if (ienum != null)
                {
                    return ienum;
                }
            }
            // Base classes are searched last, stopping before object.
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }
    }
}
