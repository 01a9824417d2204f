/*
 * Maps C# types and properties to the names a data query API uses. The attribute's Name overrides
 * a property's own name. GetDefinedProperty uses GetName, so a property matches an API field name
 * either by its C# name or by its attribute's Name.
 */
using System;
using System.Reflection;

namespace GardaVia.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ApiDataQueryFieldAttribute : Attribute
    {
        public string Name { get; set; }
        public bool IsQueryable { get; set; } = true;
        public Type DataType { get; set; }

        /// <summary>
        /// Retrieves the name of a C# class as it's reported in the attribute of the class
        /// </summary>
        /// <param name="t">Type of the class</param>
        /// <returns>The adjusted name of the class for the DataQueryApi</returns>
        public static string GetFieldName(Type t)
        {
            // The attribute's Name is used only when it is non-empty. A missing attribute and an
            // empty Name both fall back to the type's own name.
            var nameAttribute = (ApiDataQueryFieldAttribute)Attribute.GetCustomAttribute(t, typeof(ApiDataQueryFieldAttribute));
            if (nameAttribute is null)
                return t.Name;

            if (!string.IsNullOrEmpty(nameAttribute.Name))
                return nameAttribute.Name;

            return t.Name;
        }

        public static PropertyInfo GetDefinedProperty(Type t, string ApiFieldName)
        {
            var properties = t.GetProperties(BindingFlags.Public
                                           | BindingFlags.Instance
                                           | BindingFlags.IgnoreCase
                                           | BindingFlags.FlattenHierarchy
                                           );
            foreach (PropertyInfo property in properties)
            {
                // The == comparison is case-sensitive. The first matching property in reflection
                // order is returned; with no match the result is null.
                if (property.Name == ApiFieldName || GetName(property) == ApiFieldName)
                    return property;
            }

            return null;
        }

        public static string GetName(MemberInfo mi)
        {
            try
            {
                var nameAtt = (ApiDataQueryFieldAttribute)Attribute.GetCustomAttribute(mi, typeof(ApiDataQueryFieldAttribute));

                // Unlike GetFieldName, an attribute whose Name is null or empty returns that value
                // here instead of the member name. GetDefinedProperty then matches that property
                // only by its C# name.
                if (nameAtt != null)
                    return nameAtt.Name;

                return mi.Name;
            }
            catch
            {
                // Any exception while reading the attribute falls back to the member's own name.
                return mi.Name;
            }
        }
    }
}
