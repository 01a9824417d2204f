/*
 * Property attribute carrying the field name that replaces the decorated property's name in API
 * queries.
 */
namespace GardaVia.PacsCmn.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Property)]
    public class ApiQueryFieldReplaceAttribute : Attribute
    {
        public string ReplacementFieldName { get; set; }

        public ApiQueryFieldReplaceAttribute(string name)
        {
            this.ReplacementFieldName = name;
        }
    }
}
