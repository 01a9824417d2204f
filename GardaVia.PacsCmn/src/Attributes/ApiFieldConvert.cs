/*
 * Property attribute whose ToUtcTime flag marks a field for conversion to UTC time.
 */
namespace GardaVia.PacsCmn.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Property)]
    public class ApiFieldConvert : Attribute
    {
        public bool ToUtcTime { get; set; }

    }
}
