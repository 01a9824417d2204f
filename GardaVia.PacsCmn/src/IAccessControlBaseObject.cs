/*
 * Common base for access control objects: field metadata, validation and key copying for new
 * objects.
 */
namespace GardaVia.PacsCmn
{
	using System;
	using System.Collections.Generic;

	public interface IAccessControlBaseObject : IDisposable
	{
		List<IFieldProperty> FieldProperties { get; set; }
		void Validate();
		void SetKeyFieldsForNewObject(object newObj);
	}
}
