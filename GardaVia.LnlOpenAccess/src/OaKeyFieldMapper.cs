/*
 * Maps the public properties marked with OaKeyField on any OpenAccessBaseObject to their values as
 * strings, keyed by property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GardaVia.LnlOpenAccess.Attributes;
namespace GardaVia.LnlOpenAccess
{
	internal static class OaKeyFieldMapper
	{
		/// <summary>
		/// Collects the OaKeyField properties as name/string pairs; a null value becomes an empty
		/// string.
		/// </summary>
		internal static Dictionary<string, string> CreatePropertyMap<T>(T instance) where T : OpenAccessBaseObject
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			// Uses the runtime type, so key properties declared on a subclass are found even when
			// T is a base type.
			PropertyInfo[] properties = instance.GetType().GetProperties();
			foreach (PropertyInfo propertyInfo in properties)
			{
				// Compares the attribute type exactly, so an attribute derived from OaKeyField is
				// not counted.
				if (propertyInfo.CustomAttributes.Any(ca => ca.AttributeType == typeof(OaKeyField)))
				{
					dictionary.Add(propertyInfo.Name, Convert.ToString(propertyInfo.GetValue(instance)));
				}
			}
			return dictionary;
		}
	}
}
