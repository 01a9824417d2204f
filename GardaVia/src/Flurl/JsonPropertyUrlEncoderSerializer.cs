/*
 * Flurl serializer that writes an object as a form-urlencoded string, taking names from
 * JsonProperty and skipping JsonIgnore properties and null values; both Deserialize overloads
 * throw, so it works one way only.
 */
using Flurl;
using Flurl.Http.Configuration;
using Newtonsoft.Json;
using NullValueHandling = Flurl.NullValueHandling;
using System;
using System.Linq;

namespace GardaVia.FlurlCommon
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

				// Values are written with ToString(), so numbers and dates follow the current
				// culture.
				parameters.Add(name, value.ToString(), false, NullValueHandling.Remove);
			}

			// ToString(true) encodes spaces as '+': Name = "Ann Lee" under
			// [JsonProperty("first_name")] gives first_name=Ann+Lee.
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
