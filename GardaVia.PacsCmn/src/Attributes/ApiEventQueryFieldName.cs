/*
 * Attribute that maps a model property to the field name used in event queries, with a lookup
 * helper that falls back to the property's own name.
 */
namespace GardaVia.PacsCmn.Attributes
{
    using System;
    using System.Linq;
    using System.Reflection;

    [AttributeUsage(AttributeTargets.Property)]
    public class ApiEventQueryFieldName : Attribute
    {
        public string Name { get; set; }

        /// <summary>
        /// Finds a public instance property by name, ignoring case, and returns the Name from its
        /// attribute. If the property or attribute is missing, lookup throws inside the try, or
        /// Name is null, propertyName comes back unchanged.
        /// </summary>
        public static string GetFieldName(Type t, string propertyName)
        {
            try
            {
                ApiEventQueryFieldName attribute = t.GetProperty(propertyName, BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public).GetCustomAttributes(false).OfType<ApiEventQueryFieldName>().FirstOrDefault();
                return attribute.Name ?? propertyName;
            }
            catch (Exception)
            {
                // Reached when the property is absent, the attribute is absent (attribute is
                // null), or the name matches more than one property; a null propertyName returns
                // null.
                return propertyName;
            }
        }
    }
}
