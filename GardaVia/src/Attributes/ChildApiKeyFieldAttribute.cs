/*
 * Property attribute naming a parent class and a Path. It defines two token strings,
 * ParentClassUrlPlaceholder and PARENT_KEY_VALUE_PLACEHOLDER, plus bare-response settings.
 */
using System;

namespace GardaVia.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ChildApiKeyFieldAttribute : Attribute
    {
        public Type ParentClass { get; set; }
        public string Path { get; set; }
        public const string ParentClassUrlPlaceholder = "{ParentClass}";
        public const string PARENT_KEY_VALUE_PLACEHOLDER = "{ParentKeyValue}";
        public bool IsBareResponse { get; set; }
        public string BareResponseProperty { get; set; }
    }
}
