/*
 * Query-string helpers that turn an object's public readable properties into Flurl query
 * parameters, naming each by its Newtonsoft JsonProperty name and skipping JsonIgnore properties.
 */
using Flurl;
using Newtonsoft.Json;
using NullValueHandling = Flurl.NullValueHandling;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaVia.FlurlCommon
{
	public static class FlurlExtensions
	{
		public static Url SetQueryParamsJsonAttrib(this Url url, object values, NullValueHandling nullValueHandling = NullValueHandling.Ignore)
		{
			if (values == null) return url;
			// A string becomes one name-only parameter instead of having its properties read.
			if (values is string str) return url.SetQueryParam(str);

			// Getters run here because the pairs are built lazily; with the default Ignore
			// handling, null values add no parameter.
			foreach (var param in values.ToKeyValuePairsJsonAttrib())
				url.SetQueryParam(param.Item1, param.Item2, nullValueHandling);

			return url;
		}

		public static IEnumerable<(string, object)> ToKeyValuePairsJsonAttrib(this object obj)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));

			// GetGetMethod(false) keeps only public getters, so write-only properties and those
			// with a non-public getter are skipped.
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
			if (value == null || value.GetType() == declaredType)
				return value;

			// Unwrapping Nullable matters only to the collection test below; a value that isn't a
			// matching collection is returned as it is.
			declaredType = Nullable.GetUnderlyingType(declaredType) ?? declaredType;

			// Reached when the runtime type doesn't list the declared IEnumerable<T> yet still
			// fits it through covariance, e.g. a List<string> in an IEnumerable<object> property;
			// its elements are then converted lazily with Convert.ChangeType.
			if (value is IEnumerable collection && declaredType.IsGenericType &&
				declaredType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
				!collection.GetType().GetInterfaces().Contains(declaredType) &&
				declaredType.IsInstanceOfType(collection))
			{
				var elementType = declaredType.GetGenericArguments()[0];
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
