using Flurl;
using Newtonsoft.Json;
using NullValueHandling = Flurl.NullValueHandling;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaVia.FlurlExtensions
{
	public static class SetQueryParamExtensions
	{
		/// <summary>
		/// Appends the object's properties as query params and encodes them.
		/// Uses the serializable JsonPropertyName and skips properties marked with JsonIgnore
		/// </summary>
		/// <param name="url"></param>
		/// <param name="values">an object whose readable properties become query params; a string is set as a name-only param</param>
		/// <param name="nullValueHandling">default is to ignore the null query param</param>
		/// <returns></returns>
		public static Url SetQueryParamsJsonAttrib(this Url url, object values, NullValueHandling nullValueHandling = NullValueHandling.Ignore)
		{
			if (values == null) return url;
			if (values is string str) return url.SetQueryParam(str);
			foreach (var param in values.ToKeyValuePairsJsonAttrib())
				url.SetQueryParam(param.Item1, param.Item2, nullValueHandling);

			return url;
		}

		/// <summary>
		/// Lazy: getters are invoked only on enumeration, and again each time the sequence is
		/// enumerated.
		/// </summary>
		public static IEnumerable<(string, object)> ToKeyValuePairsJsonAttrib(this object obj)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));

			// Properties without a public getter, or marked JsonIgnore, are skipped; names come
			// from JsonProperty when present.
			return obj.GetType().GetProperties()
				.Select(prop => new { prop, getter = prop.GetGetMethod(false) })
				.Where(a => a.getter != null && !HasJsonIgnoreAttribute(a.prop))
				.Select(a => new { a.prop, val = a.getter.Invoke(obj, null) })
				.Select(a => (
					GetJsonPropertyName(a.prop),
					GetDeclaredTypeValue(a.val, a.prop.PropertyType)));
		}
		public static object GetDeclaredTypeValue(object value, Type declaredType)
		{
			// we've to take care of declared value types as we otherwise end up
			// with the dynamic value type which might completely differ from the
			// declared one e.g. Nullable<Boolean> declared but a Boolean value set
			if (value == null || value.GetType() == declaredType)
				return value;

			declaredType = Nullable.GetUnderlyingType(declaredType) ?? declaredType;

			// Anything that is not a collection is returned unchanged. Example: a bool in a
			// Nullable<bool> property comes back as bool.
			var collection = value as IEnumerable;
			if (collection == null)
				return value;

			// Example: a List<string> in an IEnumerable<object> property only matches through
			// covariance, so its elements are re-emitted as the declared element type.
			if(collection != null && 
				declaredType.IsGenericType && 
				declaredType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && 
				!collection.GetType().GetInterfaces().Contains(declaredType) &&
				declaredType.IsInstanceOfType(collection))
			{
				var elementType = declaredType.GetGenericArguments()[0];
				// The conversion is deferred until the sequence is read.
				return collection.Cast<object>().Select(element => Convert.ChangeType(element, elementType));
			}

			return value;
		}

		public static bool HasJsonIgnoreAttribute(PropertyInfo prop)
		{
			if (prop == null)
				throw new ArgumentNullException(nameof(prop));

			return prop.GetCustomAttribute<JsonIgnoreAttribute>() != null;
		}

		public static string GetJsonPropertyName(PropertyInfo prop)
		{
			if (prop == null)
				throw new ArgumentNullException(nameof(prop));

			var attrib = prop.GetCustomAttribute<JsonPropertyAttribute>();

			return attrib?.PropertyName ?? prop.Name;
		}
	}
}
