/*
 * Builds the form body for a POST to Objects/RemoveFromContainer that detaches one clearance pair
 * from one personnel record. GetFormData names the personnel record as the container and the pair
 * as its single child, and GetQueryParams adds nothing to the URL.
 */
using GardaVia.Attributes;
using System;
using System.Collections.Generic;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Objects/RemoveFromContainer", HttpVerb = "POST")]
    public class UnassignAccessRequest :ICCurePostableObject
    {
        public DateTime FromDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public DateTime ToDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int PageSize { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int PageNumber { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string SearchType { get => throw new NotImplementedException(); }
        public string MessageType { get => throw new NotImplementedException(); }

        public long PersonnelId { get; set; }
        public long AssignmentId { get; set; }

        /// <summary>
        /// The indexed keys describe a nested child list in form encoding. For example, PersonnelId
        /// 5012 and AssignmentId 77 give Type=...Personnel, ID=5012,
        /// Children[0][Type]=...PersonnelClearancePairBase and Children[0][ID]=77. Both IDs are 0
        /// when unset and are then sent as "0".
        /// </summary>
        public List<KeyValuePair<string, string>> GetFormData()
        {
            var formData = new List<KeyValuePair<string, string>>();
            formData.Add(new KeyValuePair<string, string>("Type", "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"));
            formData.Add(new KeyValuePair<string, string>("ID", PersonnelId.ToString()));
            formData.Add(new KeyValuePair<string, string>("Children[0][Type]", "SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelClearancePairBase"));
            formData.Add(new KeyValuePair<string, string>("Children[0][ID]", AssignmentId.ToString()));

            return formData;
        }

        /// <summary>
        /// Returns a new empty dictionary on each call, so both IDs travel only in the form body.
        /// </summary>
        public Dictionary<string, string> GetQueryParams()
        {
            return new Dictionary<string, string>();
        }
    }
}
