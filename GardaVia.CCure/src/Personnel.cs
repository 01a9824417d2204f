using GardaVia.CCure.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Personnel", "", ShortName = "Personnel")]
    [GardaVia.Attributes.RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class Personnel : CCureBaseObject, ICardholder
    {
        IEnumerable<IBadge> _badges = null;
        IEnumerable<IAccessAssignment> _accessAssignments = null;
        CardholderPhoto _photo = null;
        public string ProperName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public long PersonnelTypeID { get; set; }
        public string PersonnelTypeName { get; set; }
        public long? DecodedPIN { get; set; }
        public long? ImportedDecodedPIN { get; set; }
        public string PrimaryPortrait { get; set; }
        public string PrimaryPortraitFullImage { get; set; }
        public string PrimaryPortraitThumbnailImage { get; set; }
        public long? PositiveLastModifiedByID { get; set; }
        public string LastModifiedByTypeName { get; set; }
        public string MobileEnrollmentStatus { get; set; }
        public string MobileEnrollmentStatusWithDate { get; set; }
        public string Description { get; set; }
        public bool? Protected { get; set; }
        public bool? Template { get; set; }
        public bool? AlternateShunt { get; set; }
        public bool? Noticed { get; set; }
        public long? OperatorID { get; set; }
        public long? PIN { get; set; }
        public bool Temporary { get; set; }
        public bool Disabled { get; set; }
        public long PartitionID { get; set; }
        public bool? Logical1 { get; set; }
        public bool? Logical2 { get; set; }
        public DateTime? Date1 { get; set; }
        public DateTime? Date2 { get; set; }
        public long? Int1 { get; set; }
        public long? Int2 { get; set; }
        public long? Int3 { get; set; }
        public long? Int4 { get; set; }
        public long? Int5 { get; set; }
        public string Text1 { get; set; }
        public string Text10 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public string Text4 { get; set; }
        public string Text5 { get; set; }
        public string Text6 { get; set; }
        public string Text7 { get; set; }
        public string Text8 { get; set; }
        public string Text9 { get; set; }
        public long? Int6 { get; set; }
        public string Text11 { get; set; }
        public string Text12 { get; set; }
        public bool? Logical3 { get; set; }
        public bool? Logical4 { get; set; }
        public DateTime? Date3 { get; set; }
        public DateTime? Date4 { get; set; }
        public long? Int7 { get; set; }
        public long? Int8 { get; set; }
        public long? Int9 { get; set; }
        public string Text13 { get; set; }
        public string Text14 { get; set; }
        public string Text15 { get; set; }
        public string Text16 { get; set; }
        public string Text17 { get; set; }
        public string Text18 { get; set; }
        public string Text19 { get; set; }
        public string Text20 { get; set; }
        public string Text21 { get; set; }
        public string Text22 { get; set; }
        public string Text23 { get; set; }
        public string Text24 { get; set; }
        public string Text25 { get; set; }
        public long? AreaID { get; set; }
        public DateTime? AreaAccessTime { get; set; }
        public bool? APBExempt { get; set; }
        public bool? APBEvent { get; set; }
        public long? TemplateID { get; set; }
        public bool? IntrusionZoneAdmin { get; set; }
        public bool? KeypadCommandAdmin { get; set; }
        public long? EscortOption { get; set; }
        public long? ClearanceFilter { get; set; }
        public long? TransactionCount { get; set; }
        public long? LastModAppServerID { get; set; }
        public bool? InactivityExempt { get; set; }
        public bool? CanHost { get; set; }
        public bool? CanPerformGuardTour { get; set; }
        public string EmailAddress { get; set; }
        public long? LostCredentials { get; set; }
        public long? StolenCredentials { get; set; }
        public bool? CheckedInVisit { get; set; }
        public long? CheckedInVisitID { get; set; }
        public DateTime? LastVisitTime { get; set; }
        public bool? CarpoolDriverStatus { get; set; }
        public long? CarpoolAreaID { get; set; }
        public string WindowsPrincipal { get; set; }
        public string Signature { get; set; }
        public object EncodedPassword { get; set; }
        public object Salt { get; set; }
        public bool? ADAPINExempt { get; set; }
        public bool? CanApproveRequests { get; set; }
        public bool? CanSubmitRequests { get; set; }
        public bool? EnableForBLE { get; set; }
        public bool? EnableMobileAlert { get; set; }
        public bool? EnableMobileKey { get; set; }
        public DateTime? CloudRegistrationInitiated { get; set; }
        public DateTime? CloudRegistrationCompleted { get; set; }
        public bool? RegisterWithCloud { get; set; }
        [GardaVia.Attributes.ApiDataQueryField(Name = "GUID")]
        public string CardholderId { get => GUID; set => GUID = value; }
        [GardaVia.Attributes.ApiDataQueryField(Name = "ObjectID")]
        public string InternalId { get => ObjectID.ToString(); set => ObjectID = Convert.ToInt32(value); }
        string ICardholder.Email { get => EmailAddress; set => EmailAddress = value; }
        /// <summary>
        /// A missing LastModifiedTime reads as DateTime.MinValue, so such records sort as oldest.
        /// </summary>
        DateTime ICardholder.LastChanged { get => LastModifiedTime ?? DateTime.MinValue; set => LastModifiedTime = value; }
        DateTime? ICardholder.Activate
        {
            // Earliest activation among active badges. Reading Badges may run a query. Min over an
            // empty nullable sequence gives null, so with no active badges this is null.
            get => Badges == null ? null : Badges.Where(b => b.IsActive).Min(b => (DateTime?)b.ActivateDate);
        }
        DateTime? ICardholder.Deactivate
        {
            // Latest deactivation among active badges; null when none are active.
            get => Badges == null ? null : Badges.Where(b => b.IsActive).Max(b => (DateTime?)b.DeactivateDate);
        }
        /// <summary>
        /// In CCUre, a given authentication method (i.e. badge/credential) that's within its valid time constraint
        /// can be enabled/disabled. The cardholder itself can be enabled/disabled. Zenlerel Central needs to know
        /// whether any part of the cardholder is enabled, so this property encapsulates that.
        /// </summary>
        public bool? IsActive
        {
            // Declared bool? but never yields null. Without badges only Disabled counts; with
            // badges, at least one must be active and the person not disabled, so an empty badge
            // list gives false.
            get
            {
                if (Badges == null)
                {
                    return !Disabled;
                }
                else
                {
                    return Badges.Any(b => b.IsActive) && Disabled != true;
                }
            }
        }
        /// <summary>
        /// List of badges (also known in CCure as credentials) assigned to cardholder. When this isn't preset, query for badges assigned
        /// to this cardholder.
        /// </summary>
        public IEnumerable<IBadge> Badges
        {
            get
            {
                // Loaded lazily and cached per instance. Assigning null makes the next read query
                // again.
                if (_badges == null)
                {
                    _badges = AccessControlContext.Instance.ExecuteQuery<Credential>(c => c.PersonnelID == ObjectID);
                }
                return _badges;
            }
            set => _badges = value;
        }
        /// <summary>
        /// List of access level assignments assigned to cardholder. When this isn't preset, query for access level assignments assigned
        /// to this cardholder.
        /// </summary>
        public IEnumerable<IAccessAssignment> AccessAssignments
        {
            get
            {
                if (_accessAssignments == null)
                {
                    // Same lazy caching as Badges; assigning null forces a fresh query on the next
                    // read.
                    _accessAssignments = AccessControlContext.Instance.ExecuteQuery<PersonnelClearance>(pc => pc.PersonnelID == ObjectID);
                }
                return _accessAssignments;
            }
            set => _accessAssignments = value;
        }
        /// <summary>
        /// A general-purpose access to personnel's primary photo (Personnel.PrimaryPortraitFullImage). If this ICardholder has no primary photo,
        /// this property is null.
        /// </summary>
        public ICardholderPhoto PrimaryPhoto
        {
            // The photo is built once from PrimaryPortraitFullImage and cached; with no cached
            // photo and an empty image it returns null. A missing LastModifiedTime falls back to
            // the current UTC time.
            get => _photo != null || string.IsNullOrEmpty(PrimaryPortraitFullImage)
                ? _photo
                : _photo = new CardholderPhoto(InternalId, PrimaryPortraitFullImage, LastModifiedTime ?? DateTime.UtcNow, ImageTypes.Photo);
            // A value that is not a CardholderPhoto is stored as null, so the next read rebuilds
            // the photo from PrimaryPortraitFullImage.
            set => _photo = value as CardholderPhoto;
        }

        public T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }

        /// <summary>
        /// Assign access to this cardholder.
        /// </summary>
        /// <param name="assignment">The access level assignment to assign to the cardholder.</param>
        /// <returns>True on success; throws exception otherwise.</returns>
        /// <exception cref="ArgumentNullException"><see cref="IAccessAssignment.AccessLevelId"/> is required.</exception>
        /// <exception cref="ArgumentException"><see cref="IAccessAssignment.AccessLevelId"/> must be convertible to an integer.</exception>
        public bool AssignAccess(IAccessAssignment assignment)
        {
            // Blocks on the async call; GetAwaiter().GetResult() rethrows the original exception
            // rather than an AggregateException.
            return AssignAccessAsync(assignment).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously assign access to this cardholder.
        /// </summary>
        /// <param name="assignment">The access level assignment to assign to the cardholder.</param>
        /// <returns>True on success; throws exception otherwise.</returns>
        /// <exception cref="ArgumentNullException"><see cref="IAccessAssignment.AccessLevelId"/> is required.</exception>
        /// <exception cref="ArgumentException"><see cref="IAccessAssignment.AccessLevelId"/> must be convertible to an integer.</exception>
        public async Task<bool> AssignAccessAsync(IAccessAssignment assignment)
        {
            if (string.IsNullOrEmpty(assignment.AccessLevelId))
            {
                throw new ArgumentNullException("Assigning access requires Access Level ID.");
            }

            // The ID must parse as a whole number: "42" passes, "4.2" or "abc" throws.
            if (long.TryParse(assignment.AccessLevelId, out long clearanceObjectId) == false)
            {
                throw new ArgumentException("Access Level ID [" + assignment.AccessLevelId + "] is not a valid integer.");
            }

            // The result is not inspected; failures arrive as exceptions, so reaching here means
            // success.
            await AssignAccessAsync(clearanceObjectId, assignment.ActivateDate, assignment.DeactivateDate);
            return true;
        }

        /// <summary>
        /// Asynchronously assign access to this cardholder.
        /// </summary>
        /// <param name="clearanceObjectId">CCure ID of access level to assign.</param>
        /// <param name="activate">Time window to start having access to the access level.</param>
        /// <param name="expiration">Time to which cardholder has access to the access level.</param>
        /// <returns>True on success; throws exception otherwise.</returns>
        public async Task<bool> AssignAccessAsync(long clearanceObjectId, DateTime? activate = default, DateTime? expiration = default)
        {
            var assignAccessRequest = new AssignAccessRequest
            {
                PersonnelId = ObjectID,
                ClearanceId = clearanceObjectId
            };

            // Dates are set only when given, leaving the request's defaults otherwise.
            if (activate.HasValue)
            {
                assignAccessRequest.StartDateTime = activate.Value;
            }
            if (expiration.HasValue)
            {
                assignAccessRequest.EndDateTime = expiration.Value;
            }
            // The cast throws InvalidCastException if the shared context is not a CCureContext.
            await ((CCureContext)AccessControlContext.Instance).WebClient.Post(assignAccessRequest, false);
            return true;
        }

        /// <summary>
        /// Remove access from this cardholder.
        /// </summary>
        /// <param name="assignment">The access level assignment to assign to the cardholder.</param>
        /// <returns>True on success; throws exception otherwise.</returns>
        /// <exception cref="ArgumentNullException"><see cref="IAccessAssignment.AccessLevelId"/> is required.</exception>
        /// <exception cref="ArgumentException"><see cref="IAccessAssignment.AccessLevelId"/> must be convertible to an integer.</exception>
        public bool RemoveAccess(IAccessAssignment assignment)
        {
            return RemoveAccessAsync(assignment).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously remove access from this cardholder.
        /// </summary>
        /// <param name="assignment">The access level assignment to assign to the cardholder.</param>
        /// <returns>True on success; throws exception otherwise.</returns>
        /// <exception cref="ArgumentNullException"><see cref="IAccessAssignment.AccessLevelId"/> is required.</exception>
        /// <exception cref="ArgumentException"><see cref="IAccessAssignment.AccessLevelId"/> must be convertible to an integer.</exception>
        public async Task<bool> RemoveAccessAsync(IAccessAssignment assignment)
        {
            if (string.IsNullOrEmpty(assignment.AccessLevelId))
            {
                throw new ArgumentNullException("Removing access requires Access Level ID.");
            }

            if (long.TryParse(assignment.AccessLevelId, out long clearanceObjectId) == false)
            {
                throw new ArgumentException("Access Level ID [" + assignment.AccessLevelId + "] is not a valid integer.");
            }

            await RemoveAccessAsync(clearanceObjectId);
            return true;
        }

        /// <summary>
        /// Asynchronously remove access from this cardholder.
        /// </summary>
        /// <param name="clearanceObjectId">CCure ID of access level to remove.</param>
        /// <returns>True on success; throws exception otherwise.</returns>
        /// <exception cref="InvalidOperationException">Thrown if access level to be removed cannot be found on cardholder.</exception>
        public async Task<bool> RemoveAccessAsync(long clearanceObjectId)
        {
            // The unassign request needs the assignment's own ObjectID, not the clearance ID,
            // hence this lookup. If several assignments match, only the first is removed.
            var personnelClearance = AccessControlContext.Instance.ExecuteQuery<PersonnelClearance>(pc => pc.PersonnelID == ObjectID && pc.ClearanceID == clearanceObjectId).FirstOrDefault();
            if (personnelClearance == null)
            {
                throw new InvalidOperationException($"Access Level ID [{clearanceObjectId}] is not assigned to Person with ID [{ObjectID}]");
            }

            UnassignAccessRequest unassignAccessRequest = new UnassignAccessRequest
            {
                PersonnelId = ObjectID,
                AssignmentId = personnelClearance.ObjectID
            };
            await ((CCureContext)AccessControlContext.Instance).WebClient.Post(unassignAccessRequest, false);
            return true;
        }

        public void SetUserDefinedProperty(string propName, object objVal, bool? addIfNotFound = true)
        {
            this.SetUserDefinedPropertyValue(propName, objVal);
        }
        /// <summary>
        /// Assign a credential/badge to this cardholder
        /// </summary>
        /// <param name="credential">Credential to assign to this cardholder.</param>
        /// <param name="fieldsToSet">List of credential fields that have been set by the user and (not to be confused with fields that are empty/null).</param>
        public bool AssignCredential(Credential credential, params string[] fieldsToSet)
        {
            return AssignCredentialAsync(credential, fieldsToSet).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Assign a credential/badge to this cardholder.
        /// </summary>
        /// <param name="credential">Credential to assign to this cardholder.</param>
        /// <param name="fieldsToSet">List of credential fields that have been set by the user and (not to be confused with fields that are empty/null).</param>
        public Task<bool> AssignCredentialAsync(Credential credential, params string[] fieldsToSet)
        {
            if (credential == null)
            {
                throw new ArgumentNullException(nameof(credential));
            }

            List<string> childFieldNames = new List<string>();
            List<string> childFieldValues = new List<string>();
            // Properties marked ChildPersistRequired are always sent, even when the caller did not
            // list them; a null value goes out as an empty string.
            IEnumerable<PropertyInfo> requiredProps = typeof(Credential).GetProperties().Where(p => p.GetCustomAttributes(typeof(ChildPersistRequiredAttribute), false).Any());
            foreach (PropertyInfo propInfo in requiredProps)
            {
                object propVal = propInfo.GetValue(credential);
                string strPropVal = propVal != null ? propVal.ToString() : string.Empty;
                string srvPropName = propInfo.Name;
                // An ApiField name overrides the property name on the wire.
                var apiFieldAttr = propInfo.GetCustomAttributes(typeof(ApiField), false).FirstOrDefault();
                if (apiFieldAttr != null)
                {
                    srvPropName = ((ApiField)apiFieldAttr).Name;
                }
                childFieldNames.Add(srvPropName);
                childFieldValues.Add(strPropVal);
            }

            foreach (var fldToSetStr in fieldsToSet)
            {
                // GetProperty is case-sensitive and takes C# property names, not API names. An
                // unknown name throws before any request is sent, so nothing is half-persisted.
                var fldToSet = typeof(Credential).GetProperty(fldToSetStr);
                if (fldToSet == null)
                {
                    throw new ArgumentException("Field " + fldToSetStr + " not a valid Credential property.");
                }
                string apiFieldName = fldToSet.Name;
                var apiField = fldToSet.GetCustomAttributes(typeof(ApiField), false).FirstOrDefault();
                if (apiField != null)
                {
                    apiFieldName = ((ApiField)apiField).Name;
                }
                else
                {
                    apiFieldName = fldToSet.Name;
                }
                // API names are compared case-insensitively, so a field already added as required,
                // or named twice in fieldsToSet, is sent once with its first value.
                if (!childFieldNames.Any(f => f.Equals(apiFieldName, StringComparison.OrdinalIgnoreCase)))
                {
                    object fldVal = fldToSet.GetValue(credential);
                    string strPropVal = string.Empty;
                    if (fldVal != null)
                    {
                        // A DateTime? with a value is boxed as a plain DateTime, so nullable date
                        // fields also get the ISO 8601 round-trip "O" format here rather than
                        // culture-dependent ToString output.
                        if (fldVal.GetType() == typeof(DateTime))
                        {
                            strPropVal = ((DateTime)fldVal).ToString("O");
                        }
                        else
                        {
                            strPropVal = fldVal.ToString();
                        }
                    }
                    childFieldNames.Add(apiFieldName);
                    childFieldValues.Add(strPropVal);
                }
            }

            var webClient = CCureContext.CCureInstance.WebClient;
            // childFieldNames and childFieldValues are parallel arrays: index i of one names the
            // value at index i of the other. The task is returned unawaited, so server errors
            // surface only when the caller awaits it.
            return webClient.PersistToContainer<Personnel>(ObjectID, typeof(Credential), childFieldNames.ToArray(), childFieldValues.ToArray(), false);
        }

        public async Task<bool> AssignPhotoAsync(string photoBase64, bool removeExisting)
        {
            var childFieldNames = new List<string>();
            var childFieldValues = new List<string>();

            // Existing photos are removed only when both PrimaryPortrait is set and removeExisting
            // is true. Passing true lets every primary image be detached, so a person with several
            // primaries does not throw.
            if (!string.IsNullOrEmpty(PrimaryPortrait) && removeExisting)
            {
                await RemovePrimaryPhotoAsync(true);
            }

            childFieldNames.Add("Name");
            // The name carries a local timestamp to the second, so two uploads for one person
            // within the same second get the same name.
            childFieldValues.Add($"{ObjectID}-Primary-{DateTime.Now.ToString("yyyyMMddHHmmss")}");

            childFieldNames.Add("ParentID");
            childFieldValues.Add(ObjectID.ToString());

            childFieldNames.Add("ImageType");
            // ImageType 1 and Primary true match the query in RemovePrimaryPhotoAsync, so a photo
            // added here is found there for removal.
            childFieldValues.Add("1");

            childFieldNames.Add("PartitionID");
            // A PartitionID of zero or less falls back to partition "1".
            if (PartitionID > 0)
            {
                childFieldValues.Add(PartitionID.ToString());
            }
            else
            {
                childFieldValues.Add("1");
            }

            childFieldNames.Add("Primary");
            childFieldValues.Add("true");

            childFieldNames.Add("Image");
            childFieldValues.Add(photoBase64);

            return await CCureContext.CCureInstance.WebClient.PersistToContainer<Personnel>(ObjectID, typeof(Image), childFieldNames.ToArray(), childFieldValues.ToArray(), false);
        }

        public async Task RemovePrimaryPhotoAsync(bool allowDeleteMultiple = false)
        {
            // ToList so the count check and the loop work on the same single query result.
            var primaryImages = AccessControlContext.Instance.ExecuteQuery<Image>(i => i.ParentID == ObjectID && i.ImageType == 1 && i.Primary == true).ToList();
            // More than one primary image without allowDeleteMultiple throws before anything
            // changes. No images means nothing is updated.
            if ((primaryImages.Count > 1) && !allowDeleteMultiple)
            {
                throw new InvalidOperationException($"Personnel {ObjectID} has multiple primary images. Cannot remove.");
            }
            foreach (var i in primaryImages)
            {
                if (i != null)
                {
                    // The image is detached by setting ParentID to 0 and renamed, not deleted. It
                    // then no longer matches the ParentID == ObjectID query above.
                    var updates = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("ParentID", "0"),
                        new KeyValuePair<string, string>("Name", $"Removed-{i.ObjectID}-{DateTime.Now.ToString("yyyyMMddHHmmss")}")
                    };
                    await CCureContext.CCureInstance.WebClient.Put<Image>(i.ObjectID, updates, false);
                }
            }
        }
    }
}
