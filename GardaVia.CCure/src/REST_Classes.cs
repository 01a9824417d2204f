/*
 * Request bodies for two CCure REST writes, each posted to Objects/PersistToContainer. One assigns
 * a clearance to a person and the other attaches an image to a person. GetFormData flattens the
 * request into form pairs naming a parent Personnel by ID and one child object, described by
 * parallel PropertyNames and PropertyValues entries. GetQueryParams adds nothing to the URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GardaVia.Attributes;

namespace GardaVia.CCure;

#region Assign Access Request Class
	[RestApiCommand(BaseUrl = "Objects/PersistToContainer", HttpVerb = "POST")]
	public class AssignAccessRequest : ICCurePostableObject
	{
		public DateTime FromDate
		{
			get;
			set;
		}
		public DateTime ToDate
		{
			get;
			set;
		}
		public int PageSize
		{
			get;
			set;
		}
		public int PageNumber
		{
			get;
			set;
		}
		public string SearchType
		{
			get
			{
				return string.Empty;
			}
		}
		public string MessageType
		{
			get
			{
				return string.Empty;
			}
		}
		public DateTime? StartDateTime
		{
			get;
			set;
		}
		public DateTime? EndDateTime
		{
			get;
			set;
		}
		
		public long PersonnelId { get; set; }
		public long ClearanceId { get; set; }
		
		/// <summary>
		/// The n-th PropertyNames entry pairs with the n-th PropertyValues entry, so names and
		/// values must be added in the same order. Keys repeat, which a list of pairs allows and a
		/// dictionary would not.
		/// </summary>
		public List<KeyValuePair<string, string>> GetFormData()
		{
			List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
			result.Add(new KeyValuePair<string, string>("Type", "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"));
			result.Add(new KeyValuePair<string, string>("ID", PersonnelId.ToString()));
			result.Add(new KeyValuePair<string, string>("Children[0][Type]", "SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelClearancePair"));
			result.Add(new KeyValuePair<string, string>("Children[0][PropertyNames][]", "PersonnelID"));
			result.Add(new KeyValuePair<string, string>("Children[0][PropertyNames][]", "ClearanceID"));
			// Optional dates go into both lists under the same conditions and order. With only
			// EndDateTime set, the third name is EndDateTime and the third value is its time.
			if (StartDateTime != null)
				result.Add(new KeyValuePair<string, string>("Children[0][PropertyNames][]", "StartDateTime"));
			if (EndDateTime != null)
				result.Add(new KeyValuePair<string, string>("Children[0][PropertyNames][]", "EndDateTime"));
			
			result.Add(new KeyValuePair<string, string>("Children[0][PropertyValues][]", PersonnelId.ToString()));
			result.Add(new KeyValuePair<string, string>("Children[0][PropertyValues][]", ClearanceId.ToString()));
			// Dates use MM/dd/yyyy HH:mm:ss with the invariant culture, giving month-first,
			// 24-hour text whatever the server's regional settings.
			if (StartDateTime != null)
				result.Add(new KeyValuePair<string, string>("Children[0][PropertyValues][]", StartDateTime.Value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
			if (EndDateTime != null)
				result.Add(new KeyValuePair<string, string>("Children[0][PropertyValues][]", EndDateTime.Value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
			return result;
		}

		/// <summary>
		/// Empty, since every value travels in the form body.
		/// </summary>
		public Dictionary<string, string> GetQueryParams()
		{
			return new Dictionary<string, string>();
		}

	}
	#endregion
	
	#region AddPersonnelImage Request Class
	[RestApiCommand(BaseUrl = "Objects/PersistToContainer", HttpVerb = "POST")]
	public class AddPersonnelImageRequest : ICCurePostableObject
	{
		public DateTime FromDate
		{
			get;
			set;
		}
		public DateTime ToDate
		{
			get;
			set;
		}
		public int PageSize
		{
			get;
			set;
		}
		public int PageNumber
		{
			get;
			set;
		}
		public string SearchType
		{
			get
			{
				return string.Empty;
			}
		}
		public string MessageType
		{
			get
			{
				return string.Empty;
			}
		}

		public long PersonnelID { get; set; }
		public string Name { get; set; }
		public string Base64Image { get; set; }
		/// <summary>
		/// Partition ID as defined in CCure2 for the personnel images.
		/// </summary>
		public long PartitionID { get; set; } = 1;
		
		/// <summary>
		/// Four names and four values go in matching order, and PersonnelID appears twice: as the
		/// parent object's ID and as the image's ParentID. Name and Base64Image are sent as given,
		/// and PartitionID is sent as its number, 1 unless set.
		/// </summary>
		public List<KeyValuePair<string, string>> GetFormData()
		{
			List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>()
			{
				new("Type", "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"),
				new("ID", PersonnelID.ToString()),
				new("Children[0][Type]", "SoftwareHouse.NextGen.Common.SecurityObjects.Images"),
				new("Children[0][PropertyNames][]", "ParentID"),
				new("Children[0][PropertyNames][]", "Name"),
				new("Children[0][PropertyNames][]", "Image"),
				new("Children[0][PropertyNames][]", "PartitionID"),
				new("Children[0][PropertyValues][]", PersonnelID.ToString()),
				new("Children[0][PropertyValues][]", Name),
				new("Children[0][PropertyValues][]", Base64Image),
				new("Children[0][PropertyValues][]", PartitionID.ToString())
			};
			return result;
		}

		public Dictionary<string, string> GetQueryParams()
		{
			return new Dictionary<string, string>();
		}

	}
	#endregion
