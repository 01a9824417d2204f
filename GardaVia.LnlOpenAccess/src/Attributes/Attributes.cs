/*
 * Declares two attributes: one names the event field a property maps to, the other marks a
 * property as a key field.
 */
using System;

namespace GardaVia.LnlOpenAccess.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    class OaEventFieldAttribute : Attribute
    {
        public string Name {get; }
        internal OaEventFieldAttribute(string name)
        {
            Name = name;
        }
    }

    public class OaKeyField : Attribute
    {
        public bool IsKeyField { get; set; }
    }
}
