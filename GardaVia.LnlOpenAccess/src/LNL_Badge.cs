namespace GardaVia.LnlOpenAccess
{
    using GardaVia.Attributes;
    using GardaVia.LnlOpenAccess.Attributes;
    using GardaVia.PacsCmn;
    using GardaVia.PacsCmn.Attributes;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;

    /// <summary>
    /// Badge record exchanged with the access-control system under the class name given in
    /// LnlClass. Only members marked DataMember belong to the data contract.
    /// </summary>
    [Serializable]
    [DataContract]
    [LnlClass(Name = "Lnl_Badge")]
    public class Lnl_Badge : OpenAccessUserDefinedObject, IBadge
    {
        /// <summary>
        /// This flag has no DataMember, so it is not part of the data contract.
        /// </summary>
        public bool DIRECT_KEY_TOOLKIT { get; set; }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be reached through an
        /// IBadge reference.
        /// </summary>
        [DataMember]
        int? IBadge.FacilityCode { get; set; }
        /// <summary>
        /// Gets or sets the Activate date.
        /// </summary>
        /// <value>The Activate date.</value>
        public DateTime ACTIVATE { get; set; }

        /// <summary>
        /// ActivateDate and ACTIVATE share one stored value. Queries on ActivateDate are sent as
        /// the ACTIVATE field.
        /// </summary>
        [DataMember]
        [ApiDataQueryField(Name = "ACTIVATE")]
        public DateTime ActivateDate { get => ACTIVATE; set => ACTIVATE = value; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Lnl_Badge"/> is APBEXEMPT.
        /// </summary>
        /// <value><c>true</c> if APBEXEMPT; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool? APBEXEMPT { get; set; }

        /// <summary>
        /// Gets or sets the BADGEKEY.
        /// </summary>
        /// <value>The BADGEKEY.</value>
        [DataMember]
        [OaKeyField]
        public int? BADGEKEY { get; set; }

        /// <summary>
        /// Gets or sets the internal badge id.
        /// </summary>
        /// <value>The internal badge id.</value>
        [DataMember]
        [ApiDataQueryField(Name = "BADGEKEY", DataType = typeof(int))]
        public string InternalBadgeId { get => BADGEKEY.ToString(); set => BADGEKEY = string.IsNullOrEmpty(value) ? (int?)null : Convert.ToInt32(value); }

        /// <summary>
        /// Gets or sets the Deactivate date.
        /// </summary>
        /// <value>The Deactivate date.</value>
        public DateTime DEACTIVATE { get; set; }

        /// <summary>
        /// DeactivateDate and DEACTIVATE share one stored value. Queries on it are sent as the
        /// DEACTIVATE field.
        /// </summary>
        [DataMember]
        [ApiDataQueryField(Name = "DEACTIVATE")]
        public DateTime DeactivateDate { get => DEACTIVATE; set => DEACTIVATE = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [dead bolt override].
        /// </summary>
        /// <value><c>true</c> if [dead bolt override]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool? DEADBOLT_OVERRIDE { get; set; }

        /// <summary>
        /// Gets or sets the default door.
        /// </summary>
        /// <value>The default door.</value>
        [JsonIgnore]
        public OpenAccessValueMappedProperty DEFAULT_DOOR { get; set; } = new OpenAccessValueMappedProperty() { ID = 1 };

        /// <summary>
        /// DefaultDoorId reads DEFAULT_DOOR.ID.Value. It throws if DEFAULT_DOOR is null or its ID
        /// has no value. A new badge starts with ID 1, so the getter works until something replaces
        /// DEFAULT_DOOR.
        /// </summary>
        [ApiDataQueryField(Name = "DEFAULT_DOOR")]
        [DataMember]
        public int DefaultDoorId { get => DEFAULT_DOOR.ID.Value; }

        [JsonIgnore]
        public IValueMappedProperty DefaultDoor 
        { 
            get 
            {
                return DEFAULT_DOOR as IValueMappedProperty;
            }
            set 
            {
                // Any value that is not an OpenAccessValueMappedProperty is stored as null, and
                // DefaultDoorId then throws.
                DEFAULT_DOOR = value as OpenAccessValueMappedProperty;
            }
        }

        /// <summary>
        /// Gets or sets the default door floor.
        /// </summary>
        /// <value>The default door floor.</value>
        [DataMember]
        public int? DEFAULT_FLOOR { get; set; }

        [ReadOnlyField]
        /// <summary>
        /// Gets or sets the dest exempt.
        /// </summary>
        /// <value>The dest exempt.</value>
        [DataMember]
        public int? DEST_EXEMPT { get; set; }

        /// <summary>
        /// Gets or sets the embossed type.
        /// </summary>
        /// <value>The embossed.</value>
        [DataMember]
        public int? EMBOSSED { get; set; }

        /// <summary>
        /// Gets or sets the extended identifier.
        /// </summary>
        /// <value>The extended identifier.</value>
        [DataMember]
        public string EXTENDED_ID { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [extend strike held].
        /// </summary>
        /// <value><c>true</c> if [extend strike held]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool? EXTEND_STRIKE_HELD { get; set; }

        /// <summary>
        /// Gets or sets the badge identifier.
        /// </summary>
        /// <value>The badge identifier.</value>
        [DataMember]
        public long? ID { get; set; }

        /// <summary>
        /// BadgeID and ID share one stored value. Queries on BadgeID are sent as the ID field.
        /// </summary>
        [DataMember]
        [ApiDataQueryField(Name = "ID")]
        public long? BadgeID { get => ID; set => ID = value; }

        /// <summary>
        /// Gets or sets the issue code.
        /// </summary>
        /// <value>The issue code.</value>
        [DataMember]
        public int IssueCode { get; set; }

        [ReadOnlyField]
        /// <summary>
        /// Gets or sets the date and time of the change.
        /// </summary>
        /// <value>The lastchanged.</value>
        public DateTime? LASTCHANGED { get; set; }

        /// <summary>
        /// Gets or sets the lastPrint.
        /// </summary>
        /// <value>The lastPrint.</value>
        [DataMember]
        public DateTime? LASTPRINT { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [passage mode].
        /// </summary>
        /// <value><c>true</c> if [passage mode]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool? PASSAGE_MODE { get; set; }

        /// <summary>
        /// Gets or sets the person identifier.
        /// </summary>
        /// <value>The person identifier.</value>
        [DataMember]
        public int PERSONID { get; set; }

        /// <summary>
        /// Convert.ToInt32 turns a null string into 0 and throws FormatException on text that is
        /// not a number. Reading the value back always gives a string, never null.
        /// </summary>
        [DataMember]
        [ApiDataQueryField(Name = "PERSONID", DataType = typeof(int))]
        public string BadgeOwnerInternalId { get => PERSONID.ToString(); set => PERSONID = Convert.ToInt32(value); }


        /// <summary>
        /// Gets or sets the PIN.
        /// </summary>
        /// <value>The PIN.</value>
        public string PIN { get; set; }

        /// <summary>
        /// Gets or sets the prints.
        /// </summary>
        /// <value>The prints.</value>
        [DataMember]
        public int? PRINTS { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        [JsonIgnore]
        public OpenAccessValueMappedProperty STATUS { get; set; }

        [JsonIgnore]
        public IValueMappedProperty BadgeStatus 
        { 
            get
            {
                return STATUS as IValueMappedProperty;
            }
            set
            {
                // Any value that is not an OpenAccessValueMappedProperty is stored as null.
                STATUS = value as OpenAccessValueMappedProperty;
            }
        }

        /// <summary>
        /// STATUS has no initial value, so this getter throws until STATUS is set with an ID. It
        /// has no DataMember, so it is not part of the data contract.
        /// </summary>
        [ApiDataQueryField(Name = "STATUS")]
        public int StatusId { get { return STATUS.ID.Value; } }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [JsonIgnore]
        public OpenAccessValueMappedProperty TYPE { get; set; }

        /// <summary>
        /// TYPE has no initial value; until TYPE is set with an ID this reads 0.
        /// </summary>
        [ApiDataQueryField(Name = "TYPE")]
        [DataMember]
        public int TypeId { get => TYPE?.ID ?? 0; }

        [JsonIgnore]
        public IValueMappedProperty BadgeType 
        { 
            get
            {
                return TYPE as IValueMappedProperty;
            }
            set
            {
                // Any value that is not an OpenAccessValueMappedProperty is stored as null, and
                // TypeId then reads 0.
                TYPE = value as OpenAccessValueMappedProperty;
            }
        }

        /// <summary>
        /// Gets or sets the uselimit.
        /// </summary>
        /// <value>The uselimit.</value>
        [DataMember]
        public int? USELIMIT { get; set; }

        /// <summary>
        /// True only when the status ID is 1. An unset status ID or a null STATUS gives false. The
        /// setter discards its value, so the only way to change this is through STATUS.
        /// </summary>
        [DataMember]
        public bool IsActive { get => STATUS?.ID.GetValueOrDefault() == 1; set { } }

        /// <summary>
        /// An unset EMBOSSED reads as 0, so 0 and unset look the same here.
        /// </summary>
        [DataMember]
        public int EmbossedId { get => EMBOSSED.GetValueOrDefault(); set => EMBOSSED = value; }

        [DataMember]
        public String CardFormat { get; set; }

        /// <summary>
        /// CardholderID is a second view of PERSONID, with the same conversion rules as
        /// BadgeOwnerInternalId.
        /// </summary>
        [ApiDataQueryField(Name = "PERSONID", DataType = typeof(int))]
        public string CardholderID { get => PERSONID.ToString(); set => PERSONID = Convert.ToInt32(value); }

        /// <summary>
        /// Each read runs a new query for assignments whose BadgeKey matches this badge and builds
        /// a fresh list. It always uses OaInstance.
        /// </summary>
        public IEnumerable<IAccessAssignment> AccessAssignments => OAContext
            .OaInstance
            .ExecuteQuery<Lnl_AccessLevelAssignment>(ass => ass.BadgeKey == this.BADGEKEY)
            .ToList();

        /// <summary>
        /// The property cache is checked when each badge is constructed.
        /// </summary>
        public Lnl_Badge() : base()
        {
            this.ValidatePropertyCache();
        }

        /// <summary>
        /// The key fields of this badge name the badge that receives the PIN. The sourceBadgekey
        /// parameter names the badge the PIN is copied from.
        /// </summary>
        public void ReplacePin(int sourceBadgekey, OAContext context = null)
        {
            //this will use the badgekey as the destination for the pin replacement
            var map = OaKeyFieldMapper.CreatePropertyMap(this);
            IDictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("SourceBadgekey", sourceBadgekey);

            var request = new ExecuteMethodRequest()
            {
                method_name = "ReplacePIN",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = map,
                in_parameter_value_map = paramMap
            };

            // When no context is given, the shared OaInstance is used.
            context = context ?? OAContext.OaInstance;
            var result = context.ExecuteMethod(request);
        }

        /// <summary>
        /// Builds the same request as ReplacePin. The returned task finishes when the remote call
        /// does.
        /// </summary>
        public Task ReplacePinAsync(int sourceBadgekey, OAContext context = null)
        {
            //this will use the badgekey as the destination for the pin replacement
            var map = OaKeyFieldMapper.CreatePropertyMap(this);
            IDictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("SourceBadgekey", sourceBadgekey);

            var request = new ExecuteMethodRequest()
            {
                method_name = "ReplacePIN",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = map,
                in_parameter_value_map = paramMap
            };

            context = context ?? OAContext.OaInstance;
            return context.ExecuteMethodAsync(request);
        }

        /// <summary>
        /// The key fields of this badge name the badge whose access levels are replaced. The
        /// sourceBadgekey parameter names the badge they are copied from.
        /// </summary>
        public void ReplaceAccessLevels(int sourceBadgekey, OAContext context = null)
        {
            //this will use the badgekey as the destination for the access level replacement
            var map = OaKeyFieldMapper.CreatePropertyMap(this);
            IDictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("SourceBadgekey", sourceBadgekey);

            var request = new ExecuteMethodRequest()
            {
                method_name = "ReplaceAccessLevels",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = map,
                in_parameter_value_map = paramMap
            };

            context = context ?? OAContext.OaInstance;
            var result = context.ExecuteMethod(request);
        }

        public Task ReplaceAccessLevelsAsync(int sourceBadgekey, OAContext context = null)
        {
            //this will use the badgekey as the destination for the access level replacement
            var map = OaKeyFieldMapper.CreatePropertyMap(this);
            IDictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("SourceBadgekey", sourceBadgekey);

            var request = new ExecuteMethodRequest()
            {
                method_name = "ReplaceAccessLevels",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = map,
                in_parameter_value_map = paramMap
            };

            context = context ?? OAContext.OaInstance;
            return context.ExecuteMethodAsync(request);
        }

        /// <summary>
        /// The list is sent as the LevelIn parameter exactly as given, with no check for empty or
        /// duplicate entries.
        /// </summary>
        public void AssignAccessLevel(List<int> lstLevels, OAContext context = null)
        {
            var map = OaKeyFieldMapper.CreatePropertyMap(this);
            IDictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("LevelIn", lstLevels);

            var request = new ExecuteMethodRequest()
            {
                method_name = "AssignAccessLevel",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = map,
                in_parameter_value_map = paramMap
            };

            context = context ?? OAContext.OaInstance;
            var result = context.ExecuteMethod(request);
        }

        /// <summary>
        /// Builds the same request as AssignAccessLevel, but asynchronously.
        /// </summary>
        public Task AssignAccessLevelAsync(List<int> lstLevels, OAContext context = null)
        {
            var map = OaKeyFieldMapper.CreatePropertyMap(this);
            IDictionary<string, object> paramMap = new Dictionary<string, object>();

            paramMap.Add("LevelIn", lstLevels);

            var request = new ExecuteMethodRequest()
            {
                method_name = "AssignAccessLevel",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = map,
                in_parameter_value_map = paramMap
            };

            context = context ?? OAContext.OaInstance;
            return context.ExecuteMethodAsync(request);
        }
        /// <summary>
        /// BADGEKEY must be set, or .Value throws InvalidOperationException. Local dates on the
        /// passed object are converted to UTC in place, and that same object is returned rather
        /// than the new record.
        /// </summary>
        public IAccessAssignment AssignAccess(IAccessAssignment accessAssignment, bool replace = true)
        {
            var assignment = new Lnl_AccessLevelAssignment()
            {
                BadgeKey = BADGEKEY.Value,
                AccessLevelId = accessAssignment.AccessLevelId,
                Activate = accessAssignment.ActivateDate,
                Deactivate = accessAssignment.DeactivateDate
            };

            if (accessAssignment.DeactivateDate.HasValue)
            {
                if (accessAssignment.DeactivateDate.Value.Kind != DateTimeKind.Utc)
                {
                    accessAssignment.DeactivateDate = accessAssignment.DeactivateDate.Value.ToUniversalTime();
                }
            }

            if (accessAssignment.ActivateDate.HasValue)
            {
                if (accessAssignment.ActivateDate.Value.Kind != DateTimeKind.Utc)
                {
                    accessAssignment.ActivateDate = accessAssignment.ActivateDate.Value.ToUniversalTime();
                }
            }
            // This always uses OaInstance, since there is no context parameter.
            OAContext.OaInstance.AddInstance(assignment);
            return accessAssignment;
        }

        /// <summary>
        /// Has the same preconditions and in-place UTC conversion as AssignAccess.
        /// </summary>
        public async Task<IAccessAssignment> AssignAccessAsync(IAccessAssignment accessAssignment, bool updateExisting = true)
        {
            var _assignment = new Lnl_AccessLevelAssignment()
            {
                BadgeKey = this.BADGEKEY.Value,
                AccessLevelId = accessAssignment.AccessLevelId,
                Activate = accessAssignment.ActivateDate,
                Deactivate = accessAssignment.DeactivateDate
            };

            if (accessAssignment.DeactivateDate.HasValue)
            {
                if (accessAssignment.DeactivateDate.Value.Kind != DateTimeKind.Utc)
                {
                    accessAssignment.DeactivateDate = accessAssignment.DeactivateDate.Value.ToUniversalTime();
                }
            }
            if (accessAssignment.ActivateDate.HasValue)
            {
                if (accessAssignment.ActivateDate.Value.Kind != DateTimeKind.Utc)
                {
                    accessAssignment.ActivateDate = accessAssignment.ActivateDate.Value.ToUniversalTime();
                }
            }
            await OAContext.OaInstance.AddInstanceAsync(_assignment);
            return accessAssignment;
        }
        /// <summary>
        /// BADGEKEY must be set, as for AssignAccess: the level is removed from this badge.
        /// </summary>
        public void RemoveAccess(IAccessAssignment accessAssignment)
        {
            Lnl_AccessLevelAssignment assignment = new Lnl_AccessLevelAssignment()
            {
                BadgeKey = BADGEKEY.Value,
                AccessLevelId = accessAssignment.AccessLevelId,
                Activate = accessAssignment.ActivateDate,
                Deactivate = accessAssignment.DeactivateDate
            };

            OAContext.OaInstance.DeleteInstance(assignment);
        }

        /// <summary>
        /// Builds the same record as RemoveAccess and deletes it through OaInstance asynchronously.
        /// </summary>
        public Task RemoveAccessAsync(IAccessAssignment accessAssignment)
        {
            Lnl_AccessLevelAssignment assignment = new Lnl_AccessLevelAssignment()
            {
                BadgeKey = BADGEKEY.Value,
                AccessLevelId = accessAssignment.AccessLevelId,
                Activate = accessAssignment.ActivateDate,
                Deactivate = accessAssignment.DeactivateDate
            };

            return OAContext.OaInstance.DeleteInstanceAsync(assignment);
        }

        /// <summary>
        /// Formats the object for debugging purposes.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            var builder = this.GetType().ToString();
            builder += Environment.NewLine;
            builder += "Properties:";
            builder += Environment.NewLine;
            // AccessAssignments is skipped because reading it runs a remote query.
            foreach (var propertyInfo in this.GetType().GetProperties().Where(p => p.Name != "AccessAssignments"))
            {
                // Getters that throw, such as StatusId when STATUS is null, are left out without
                // any error.
                try
                {
                    // The getter runs twice, once for this null check and once for formatting.
                    if (propertyInfo.GetValue(this) != null)
                    {
                        builder += string.Format("\t[{0}] = [{1}] {2}", propertyInfo.Name, propertyInfo.GetValue(this), Environment.NewLine);
                    }
                }
                catch
                {
                }
            }
            return builder;
        }

        /// <summary>
        /// Reads a user-defined property by name through the base class.
        /// </summary>
        public T GetPropertyValue<T>(string propName)
        {
            return this.GetUserDefinedProperty<T>(propName);
        }

        /// <summary>
        /// This always returns default(T), whatever the field name.
        /// </summary>
        public T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }
    }
}
