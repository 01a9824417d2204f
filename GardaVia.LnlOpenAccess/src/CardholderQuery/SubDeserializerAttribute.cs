/*
 * Declares a marker attribute for properties; it carries no data and its constructor does nothing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GardaVia.LnlOpenAccess.CardholderQuery {
    [AttributeUsage(AttributeTargets.Property)]
    public class SubDeserializerAttribute : Attribute {
        public SubDeserializerAttribute() {

        }
    }
}
