/*
 * Holds the settings for a REST command on a class: base URL, default filter, HTTP verb,
 * result-set shape, child property and return type. It also defines tokens for page size and page
 * number, and GetAttribute reads the attribute off a class.
 */
using System;

namespace GardaVia.Attributes
{
    public class RestApiCommandAttribute : Attribute
    {
        public const string PAGE_SIZE_PLACEHOLDER = "{PageSize}";
        public const string PAGE_NUM_PLACEHOLDER = "{PageNumber}";
        public string BaseUrl { get; set; }
        public string DefaultFilter { get; set; }
        public string HttpVerb { get; set; }
        public bool EmbeddedResultSet { get; set; }
        public string ChildProperty { get; set; }
        public Type ReturnType { get; set; }

        public static RestApiCommandAttribute GetAttribute(Type typeObj)
        {
            // With inherit set to false, only an attribute declared on typeObj itself is found. A
            // class without one yields null.
            RestApiCommandAttribute[] attributes = (RestApiCommandAttribute[])typeObj.GetCustomAttributes(typeof(RestApiCommandAttribute), false);
            if (attributes == null || attributes.Length == 0)
                return null;

            return attributes[0];
        }
    }
}
