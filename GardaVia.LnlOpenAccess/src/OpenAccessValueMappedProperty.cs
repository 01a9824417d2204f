using GardaVia.PacsCmn;
using GardaVia.LnlOpenAccess.Attributes;
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Newtonsoft.Json;

namespace GardaVia.LnlOpenAccess
{
	/// <summary>
	/// Base class to provide defaults settings for value mapped pacs object properties
	/// </summary>
	[Serializable]
	[DataContract]
	public class OpenAccessValueMappedProperty : OpenAccessProperty, IValueMappedProperty
	{
		private int? iD;
		private string _name;

		#region IValueMappedProperty members

        /// <summary>
        /// The key field ID of the object
        /// </summary>
		[OaKeyField]
		public virtual int? ID
		{
			get { return iD; }
			set { iD = value; }
		}

        
        /// <summary>
        /// The human readable name of the target PACS object
        /// </summary>
		public virtual string Name
		{
			get { return _name ; }
			set { _name = value; }
		}

		private int segmentID = -1;


		/// <summary>
		/// The Segment ID of the value mapped value.  Defaults to -1 
		/// (-1 is the default segment ID in OnGuard.)
		/// </summary>
		public virtual int SegmentID
        {
			get { return segmentID; }
			set { segmentID = value; }
		}

		#endregion
		/// <summary>
		/// The name of dropdown selections that is used in Zenlerel Manager's property grid
		/// </summary>
		[JsonIgnore]
		public string DropdownClassName { get; set; }
		#region ctor
		/// <summary>
		/// Default constructor
		/// </summary>
		public OpenAccessValueMappedProperty()
		{
		}
		#endregion

		#region Implicit Method
		/// <summary>
		/// The string representation of the object
		/// </summary>
		public override string ToString()
		{
			return this.Name;
		}

		#endregion


		/// <summary>
		/// Explicit string view of the key for IValueMappedProperty callers; it reads and writes
		/// the same backing field as the typed ID.
		/// </summary>
		string IValueMappedProperty.ID
		{
			get
			{
				// A null ID yields an empty string here, since ToString on an empty nullable
				// returns "".
				return ID.ToString();
			}
			set
			{
				// A null or empty string clears the ID, so the getter's "" round-trips; other text
				// that is not a 32-bit integer throws FormatException or OverflowException.
				ID = string.IsNullOrEmpty(value) ? (int?)null : Convert.ToInt32(value);
			}
		}
	}
}
