using System;

namespace GardaVia.CCure.Attributes
{
	/// <summary>
	/// AllowMultiple lets one property name several parent types.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]

	/// <summary>
	/// ChildPersist tells the code that the entity is a "child" of another entity and when persisting <b>a non-new</b>
	/// "child-entity" EF should also update the parent for me. 
	/// </summary>
	internal class ChildPersistRequiredAttribute : Attribute
    {
		/// <summary>
		/// Private with no reader here, so the type is readable only by reflection.
		/// </summary>
		Type ParentType { get; set; }
		internal ChildPersistRequiredAttribute(Type parentType)
		{
			this.ParentType = parentType;
		}
	}
}
