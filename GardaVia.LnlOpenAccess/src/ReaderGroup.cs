/*
 * Holds a reader group's Id, Name and Doors. Every other IDoorGroup member throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
namespace GardaVia.LnlOpenAccess
{
	/// <summary>
	/// This class represents a Reader Group within OnGuard
	/// </summary>
    public class ReaderGroup : IDoorGroup
	{
		#region Implicit Properties
		public string Id { get; set; }
		public string Name { get; set; }
		#endregion

		#region Implicit Interface Members
		public System.Collections.Generic.List<IDoor> Doors { get; set; }
		#endregion

		#region Interface Members
		public List<IFieldProperty> FieldProperties { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		/// <summary>
		/// Throws even on Dispose, so putting a ReaderGroup in a using block fails when the block
		/// ends.
		/// </summary>
		public void Dispose()
		{
			throw new NotSupportedException();
		}

		public void SetKeyFieldsForNewObject(object newObj)
		{
			throw new NotSupportedException();
		}

		public void Validate()
		{
			throw new NotSupportedException();
		}
		#endregion

		#region ctor
		/// <summary>
		/// This method constructs a ReaderGroup object
		/// </summary>
		public ReaderGroup()
		{
		}
		#endregion

	}


}
