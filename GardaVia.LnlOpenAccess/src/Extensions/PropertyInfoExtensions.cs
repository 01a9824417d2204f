using System.Collections;
using System.Reflection;

namespace GardaVia.LnlOpenAccess
{
    public static class PropertyInfoExtensions
    {
        /// <summary>
        /// True for a property whose type is a collection (IEnumerable) other than string.
        /// </summary>
        public static bool IsNonStringEnumerable(this PropertyInfo propertyInfo)
        {
            return propertyInfo != null
                && propertyInfo.PropertyType != typeof(string)
                && typeof(IEnumerable).IsAssignableFrom(propertyInfo.PropertyType);
        }
    }
}
