/*
 * Represents a credential (badge) record and adapts it to IBadge, renaming several fields for JSON
 * and API queries and deriving badge values from raw fields. IsActive combines the Active flag,
 * the Disabled, Lost, Stolen and DisabledByInactivity flags and the activation window. BadgeStatus
 * and BadgeType are built from IsActive and CHUIDFormatID on first read and then cached. The
 * cardholder is loaded by PersonnelID through the shared AccessControlContext and supplies
 * AccessAssignments. Assigning or removing access checks the cardholder id, then posts an assign
 * or unassign request through the context's web client; the synchronous methods block on the async
 * ones.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Credential",  ShortName = "Credential")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class Credential : CCureBaseObject, IBadge, IAccessControlBaseObject
	{

        /// <summary>
        /// These three identifiers default to "0" rather than null.
        /// </summary>
        [CCure.Attributes.ChildPersistRequired(typeof(Personnel))]
        public string CakIssuer { get; set; } = "0";
        [CCure.Attributes.ChildPersistRequired(typeof(Personnel))]
        public string PakIssuer { get; set; } = "0";
        [CCure.Attributes.ChildPersistRequired(typeof(Personnel))]
        public string SmartID { get; set; } = "0";

        public int IssueCode { get; set; }

        /// <summary>
        /// JsonProperty makes BadgeID serialise and deserialise under the name "CardNumber".
        /// </summary>
        [JsonProperty("CardNumber")]
        [ApiDataQueryField(Name = "CardNumber")]
        [PacsCmn.Attributes.ApiField("CardNumber")]
        [CCure.Attributes.ChildPersistRequired(typeof(Personnel))]
        public long? BadgeID { get; set; }

        [JsonProperty("ActivationDateTime")]
        [ApiDataQueryField(Name = "ActivationDateTime")]
        [PacsCmn.Attributes.ApiField("ActivationDateTime")]
        public DateTime ActivateDate { get; set; }

        [JsonProperty("ExpirationDateTime")]
        [ApiDataQueryField(Name = "ExpirationDateTime")]
        [PacsCmn.Attributes.ApiField("ExpirationDateTime")]
        public DateTime DeactivateDate { get; set; }

        [ApiDataQueryField(Name = "GUID")]
        public string InternalBadgeId { get => GUID; set => GUID = value; }

        /// <summary>
        /// LASTCHANGED maps to LastModifiedTime; assigning null throws InvalidOperationException
        /// from Nullable&lt;T&gt;.Value.
        /// </summary>
        DateTime? IBadge.LASTCHANGED { get => LastModifiedTime; set => LastModifiedTime = value.Value; }

        CCureValueMappedProperty _bdgStatus;
        /// <summary>
        /// Built on first read from IsActive, as ID "1" and Name "Active" or else "-1" and
        /// "Inactive", then cached. Later changes to flags or dates are not reflected until null,
        /// or a value of another type, is assigned; the as-cast then yields null and the next read
        /// rebuilds it.
        /// </summary>
        IValueMappedProperty IBadge.BadgeStatus
        {
            get
            {
                if (_bdgStatus == null)
                {
                    _bdgStatus = new CCureValueMappedProperty();
                    _bdgStatus.ID = IsActive ? "1" : "-1";
                    _bdgStatus.Name = IsActive ? "Active" : "Inactive";
                }

                return _bdgStatus;
            }
            set
            {
                _bdgStatus = value as CCureValueMappedProperty;
            }
        }

        CCureValueMappedProperty _bdgType;
        /// <summary>
        /// Built on first read from CHUIDFormatID and cached the same way as BadgeStatus; a format
        /// ID of 7 gives ID "7" and Name "7".
        /// </summary>
        public IValueMappedProperty BadgeType
        {
            get
            {
                if (_bdgType == null)
                {
                    _bdgType = new CCureValueMappedProperty { ID = CHUIDFormatID.ToString(), Name = CHUIDFormatID.ToString() };
                }

                return _bdgType;
            }
            set
            {
                _bdgType = value as CCureValueMappedProperty;
            }
        }

        string _chuid;

        public long DecodedPIN { get; set; }

        /// <summary>
        /// This explicit IBadge.PIN is separate from the public int? PIN property below. It reads
        /// DecodedPIN as text, and the setter parses with Convert.ToInt32, so non-numeric text
        /// throws before anything is stored.
        /// </summary>
        string IBadge.PIN { get => DecodedPIN.ToString(); set => DecodedPIN = Convert.ToInt32(value); }
        public bool Active { get; set; }
        /// <summary>
        /// True only when every check holds, with both window bounds inclusive and compared to
        /// local DateTime.Now. For example, Active true with no blocking flags, ActivateDate
        /// yesterday and DeactivateDate tomorrow gives true, and setting Lost then makes it false.
        /// The setter writes only Active, so setting true can still read back false.
        /// </summary>
        public bool IsActive { get => Active && Disabled == false && Lost == false && Stolen == false && ActivateDate <= DateTime.Now && DeactivateDate >= DateTime.Now && DisabledByInactivity == false; set => Active = value; }
        /// <summary>
        /// Always reads 0 and discards assigned values; CardFormat below does the same with an
        /// empty string.
        /// </summary>
        public int EmbossedId { get => 0; set { } }
        public string CardFormat { get => string.Empty; set { } }
        public long PersonnelID { get; set; }
        public string CardholderID { get => PersonnelID.ToString(); set => throw new NotImplementedException(); }    
        public string DisplayableCHUID { get; set; }
        public bool? IsExp { get; set; }
        public bool? IsValidated { get; set; }
        public long? ImportedDecodedPIN { get; set; }
        public string AssignedToPersonnelName { get; set; }
        public long? ProcessingOrder { get; set; }
        public long? NumberOfChangesThisTransaction { get; set; }
        public bool? ParentIsDeleted { get; set; }
        public bool? Temporary { get; set; }
        public bool? Protected { get; set; }
        public bool? Template { get; set; }
        public long? AccessType { get; set; }
        public bool Disabled { get; set; }
        public bool Lost { get; set; }
        public bool Stolen { get; set; }
        public long? CardInt1 { get; set; }
        public long? CardInt2 { get; set; }
        public long? CardInt3 { get; set; }
        public long? CardInt4 { get; set; }
        public long? HMAC { get; set; }
        [CCure.Attributes.ChildPersistRequired(typeof(Personnel))]
        public string CHUID { get => string.IsNullOrEmpty(_chuid) ? this.BadgeID.ToString() : _chuid; set => _chuid = value; }
        public long CHUIDFormatID { get; set; }
        public long? AgencyCode { get; set; }
        public long? CredentialIssue { get; set; }
        public long? CredentialSeries { get; set; }
        /// <summary>
        /// The int FacilityCode is left out of JSON; FacilityCode64 carries the "FacilityCode"
        /// name, and the two properties are not kept in step.
        /// </summary>
        [JsonIgnore]
        [Obsolete("Use FacilityCode64 instead")]
        public int? FacilityCode { get; set; }
        [JsonProperty("FacilityCode")]
        [ApiDataQueryField(Name = "FacilityCode")]
        [PacsCmn.Attributes.ApiField("FacilityCode")]
        public long? FacilityCode64 { get; set; }
        public long? SystemCode { get; set; }
        public int? PIN { get; set; }
        public DateTime BadgePrintDate { get; set; }
        public long? BadgeLayoutId { get; set; }
        public DateTime FingerprintDateTime { get; set; }
        public long PartitionID { get; set; }
        public DateTime SmartCardDateTime { get; set; }
        public long? AssociationCategory { get; set; }
        public long? OrganizationalCategory { get; set; }
        public long? OrganizationalIdentifier { get; set; }
        public long? PersonnelIdentifier { get; set; }
        public bool DisabledByInactivity { get; set; }
        public DateTime? DisabledByInactivityDateTime { get; set; }
        public DateTime ExpectedDate { get; set; }
        public bool InactivityExempt { get; set; }
        public int? DisabledByID { get; set; }
        public int Status { get; set; }
        public DateTime IssueDate { get; set; }
        public bool BLEEnabled { get; set; }
        public bool AssignRandomCardNumber { get; set; }
        public string Name { get; set; } = "defaultName";

        public Personnel CardholderObject { get; set; }

        public void SetUserDefinedProperty(string propName, object objVal, bool? addIfNotFound = true)
        {
            this.SetUserDefinedPropertyValue(propName, objVal);
        }

        #region Access Controll
        /// <summary>
        /// Reading this can trigger the cardholder query; when no Personnel matches, it yields an
        /// empty sequence rather than null.
        /// </summary>
        public IEnumerable<IAccessAssignment> AccessAssignments => GetCardholder()?.AccessAssignments ?? Enumerable.Empty<IAccessAssignment>();


        

        /// <summary>
        /// Caches the cardholder after the first successful query. If none matches PersonnelID, the
        /// field stays null and the next call queries again.
        /// </summary>
        public Personnel GetCardholder()
        {
            if (CardholderObject == null)
                CardholderObject = AccessControlContext.Instance.ExecuteQuery<Personnel>(p => p.ObjectID == PersonnelID).FirstOrDefault();

            return CardholderObject;
        }

        /// <summary>
        /// Blocks the calling thread on AssignAccessAsync until the post completes; GetResult
        /// rethrows its exceptions directly rather than wrapped.
        /// </summary>
        public IAccessAssignment AssignAccess(IAccessAssignment accessAssignment, bool updateExisting = true)
        {
            return AssignAccessAsync(accessAssignment, updateExisting).GetAwaiter().GetResult();
        }

        /// <summary>
        /// CardholderInternalId must be non-empty and parse as a long. An id of "0" falls back to
        /// this credential's PersonnelID, so "0" with PersonnelID 42 posts for personnel 42, while
        /// "0" with PersonnelID 0 throws. Both ids pass through Convert.ToInt32, so values beyond
        /// the int range throw OverflowException.
        /// </summary>
        public async Task<IAccessAssignment> AssignAccessAsync(IAccessAssignment accessAssignment, bool updateExisting = true)
        {
            long cardholderId = 0;

            if (string.IsNullOrEmpty(accessAssignment.CardholderInternalId))
                throw new ArgumentNullException("Assigning access requires Cardholder Internal ID.");

            if (!long.TryParse(accessAssignment.CardholderInternalId, out cardholderId))
                throw new ArgumentOutOfRangeException("Cardholder ID must be the C-CURE internal object ID (integer).");

            if (cardholderId == 0 && PersonnelID == 0)
                throw new ArgumentOutOfRangeException("Cardholder ID must be the C-CURE internal object ID (integer).");
            else if (cardholderId == 0 && PersonnelID != 0)
                cardholderId = PersonnelID;

            AssignAccessRequest request = new AssignAccessRequest()
            {
                PersonnelId = Convert.ToInt32(cardholderId),
                ClearanceId = Convert.ToInt32(accessAssignment.AccessLevelId),
            };

            // Start and end times are set only when supplied; otherwise the request keeps
            // AssignAccessRequest's own defaults.
            if (accessAssignment.ActivateDate != null)
                request.StartDateTime = accessAssignment.ActivateDate.Value;

            if (accessAssignment.DeactivateDate != null)
                request.EndDateTime = accessAssignment.DeactivateDate.Value;

            // Requires the shared context to be a CCureContext, since any other type makes the
            // cast throw InvalidCastException. The input assignment is returned unchanged.
            await ((CCureContext)AccessControlContext.Instance).WebClient.Post(request, false);

            return accessAssignment;
        }

        public void RemoveAccess(IAccessAssignment accessAssignment)
        {
            RemoveAccessAsync(accessAssignment).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This method is not marked async, so validation and the lookup run, and throw, at the
        /// call itself, before any Task is returned.
        /// </summary>
        public Task RemoveAccessAsync(IAccessAssignment accessAssignment)
        {
            long cardholderId;
            if (string.IsNullOrEmpty(accessAssignment.CardholderInternalId))
                throw new ArgumentNullException("Assigning access requires Cardholder Internal ID.");

            if (!long.TryParse(accessAssignment.CardholderInternalId, out cardholderId))
                throw new ArgumentOutOfRangeException("Cardholder ID must be the C-CURE internal object ID (integer).");            

            // The existing assignment is found by this credential's PersonnelID and the access
            // level, and its ObjectID becomes the AssignmentId of the unassign request.
            var existingCardAssignment = AccessControlContext.Instance.ExecuteQuery<PersonnelClearance>(pc => pc.PersonnelID == this.PersonnelID &&
                                                                                                                pc.ClearanceID == Convert.ToInt32(accessAssignment.AccessLevelId)).FirstOrDefault();

            if (existingCardAssignment == null)
                throw new InvalidOperationException("Access Level ID " + accessAssignment.AccessLevelId + " is not assigned to Person with ID " + PersonnelID);


            UnassignAccessRequest request = new UnassignAccessRequest()
            {
                PersonnelId = PersonnelID,
                AssignmentId = existingCardAssignment.ObjectID

            };
            return ((CCureContext)AccessControlContext.Instance).WebClient.Post(request, false);
        }

        #endregion
    }
}
