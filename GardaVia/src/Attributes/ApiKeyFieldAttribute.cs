/*
 * Marks properties that act as API keys. Path holds a route string, and KEY_VALUE_PLACEHOLDER is
 * the token text defined for a key value in such strings. GetKeyFields collects the marked
 * properties of a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaVia.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ApiKeyFieldAttribute : Attribute
    {
        public string Path { get; set; }
        public const string KEY_VALUE_PLACEHOLDER = "{KeyValue}";

        public ApiKeyFieldAttribute()
        {
        }

        public static List<PropertyInfo> GetKeyFields(Type t)
        {
            // Includes non-public instance properties. A property carrying several of these
            // attributes still appears once in the list.
            return t.GetProperties(BindingFlags.Public
                                  | BindingFlags.Instance
                                  | BindingFlags.NonPublic
                                  | BindingFlags.FlattenHierarchy)
                    .Where(p => p.GetCustomAttributes(typeof(ApiKeyFieldAttribute), true).Any())
                    .ToList();
        }
    }
}
