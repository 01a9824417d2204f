using System;

namespace GardaVia.Attributes
{
    /// <summary>
    /// Not inherited, so an overriding property must repeat the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public class QueryParameterAttribute : Attribute
    {
        public string ParameterName { get; set; }
        public string StringFormat { get; set; }
        public CollectionFlattenType FlattenType { get; set; }

        /// <summary>
        /// Set the name of the parameter used in the query string parameter
        /// Used for "keyed" parameters and arrays
        /// </summary>
        /// <param name="name"></param>
        public QueryParameterAttribute(string name)
        {
            ParameterName = name;
        }

        /// <summary>
        /// Set the name of the parameter and provide a string format
        /// Used for things like DateTime formatting
        /// </summary>
        /// <param name="name"></param>
        /// <param name="stringFormat"></param>
        public QueryParameterAttribute(string name, string stringFormat = "")
        {
            ParameterName = name;
            StringFormat = stringFormat;
        }

    }
}
