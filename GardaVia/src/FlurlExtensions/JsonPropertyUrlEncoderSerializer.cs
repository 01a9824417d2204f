/*
 * Flurl serializer that turns an object into a form-urlencoded string, naming fields by
 * JsonProperty and leaving out JsonIgnore properties and null values; Deserialize always throws,
 * so it only serializes.
 */
using Flurl;
using Flurl.Http.Configuration;
using Newtonsoft.Json;
using NullValueHandling = Flurl.NullValueHandling;
using System;
using System.Linq;

namespace GardaVia.FlurlExtensions
{
	public class JsonPropertyUrlEncoderSerializer : ISerializer
	{
		public string Serialize(object obj)
		{
			if (obj == null) return null;

			var parameters = new QueryParamCollection();

			foreach (var prop in obj.GetType().GetProperties())
			{
				if (prop.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Any()) continue;

				var name = prop.Name;

				if (prop.GetCustomAttributes(typeof(JsonPropertyAttribute), true).FirstOrDefault() is JsonPropertyAttribute attrib)
					name = attrib.PropertyName ?? prop.Name;


				var value = prop.GetValue(obj);

				if (value == null) continue;

				// ToString() is used on each value, so numbers and dates depend on the current
				// culture.
				parameters.Add(name, value.ToString(), false, NullValueHandling.Remove);
			}

			// Spaces become '+': a property Name = "Ann Lee" marked [JsonProperty("first_name")]
			// is written as first_name=Ann+Lee.
			return parameters.ToString(true);
		}

		public T Deserialize<T>(string s)
		{
			throw new NotImplementedException("Deserializing to UrlEncoded is not supported.");
		}

		public T Deserialize<T>(System.IO.Stream stream)
		{
			throw new NotImplementedException("Deserializing to UrlEncoded is not supported.");
		}
	}
}
