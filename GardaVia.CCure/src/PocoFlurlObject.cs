using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GardaVia.CCure
{
    /// <summary>
    /// The name/value pairs of a postable object (its form data). As JSON it is one object with a
    /// member per name, led by "Type" when TypeName is set; when a name repeats, the first value
    /// is kept.
    /// </summary>
    [JsonConverter(typeof(PocoFlurlObjectConverter))]
    internal class PocoFlurlObject
    {
        public string TypeName { get; set; }

        public List<PocoFlurlProperty> PropertyValProperties { get; set; } = new List<PocoFlurlProperty>();
    }

    /// <summary>
    /// One name/value pair of a PocoFlurlObject.
    /// </summary>
    internal class PocoFlurlProperty
    {
        private readonly string _name;
        private readonly string _value;

        internal PocoFlurlProperty(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string GetPropertyName()
        {
            return _name;
        }

        /// <summary>
        /// The value was read from the object when the pairs were built; a null reads as the empty
        /// string that a form post sends for it.
        /// </summary>
        public object GetValue(object obj)
        {
            return _value ?? string.Empty;
        }
    }

    internal static class CCurePostableObjectExtensions
    {
        /// <summary>
        /// The object's form data as name/value pairs, in the order GetFormData gives them.
        /// </summary>
        internal static PocoFlurlObject GetPropertyValuePairs(this ICCurePostableObject obj)
        {
            return new PocoFlurlObject
            {
                PropertyValProperties = obj.GetFormData().Select(f => new PocoFlurlProperty(f.Key, f.Value)).ToList()
            };
        }
    }

    internal class PocoFlurlObjectConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PocoFlurlObject);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var poco = (PocoFlurlObject)value;
            var json = new JObject();
            if (poco.TypeName != null)
                json["Type"] = poco.TypeName;
            foreach (var p in poco.PropertyValProperties)
            {
                if (json[p.GetPropertyName()] == null)
                    json[p.GetPropertyName()] = (string)p.GetValue(poco);
            }
            json.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
