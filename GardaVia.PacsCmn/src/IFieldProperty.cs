/*
 * Metadata for one field of an object: type, limits, whether it is required, read-only or a key,
 * display name, default, current value and choices.
 */
namespace GardaVia.PacsCmn
{
	using System.Collections.Generic;

	public interface IFieldProperty
	{
		string PropertyName { get; set; }
		object PropertyType { get; set; }
		int MaxLength { get; set; }
		bool Required { get; set; }
		string PageName { get; set; }
		bool AllowsNull { get; set; }
		string DropdownClassName { get; set; }
		bool ReadOnly { get; set; }
		object DefaultValue { get; set; }
		string DisplayName { get; set; }
		object Value { get; set; }
		/// <summary>
		/// Maps each allowed int value to its display text.
		/// </summary>
		Dictionary<int, string> PossibleValues { get; set; }
		bool IsKey { get; set; }
		bool AddIfNotFound { get; set; }
	}
}
