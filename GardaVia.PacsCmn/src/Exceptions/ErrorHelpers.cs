/*
 * Creates, but doesn't throw, NotSupportedException objects saying that a query source, or its
 * provider, lacks async enumeration; callers throw them.
 */
using System;

namespace GardaVia.PacsCmn.Exceptions
{
    public class ErrorHelpers
    {
        public static Exception IQueryableNotAsync()
        {
            return new NotSupportedException("The source IQueryable does not Implement IAsyncEnumerable");
        }

        public static Exception IQueryProviderNotAsync()
        {
            return new NotSupportedException("The provider for the source IQueryable does not Implement IAsyncEnumerable");
        }
    }
}
