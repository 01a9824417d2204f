/*
 * Class attribute, at most one per class, naming the properties used to read a bare response and
 * link its parent and own key values.
 */
namespace GardaVia.PacsCmn.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BareResponseAttribute : Attribute
    {
        public string BareResponseProperty { get; set; }
        public string ParentKeyValueProperty { get; set; }
        public string KeyValueProperty { get; set; }
    }
}
