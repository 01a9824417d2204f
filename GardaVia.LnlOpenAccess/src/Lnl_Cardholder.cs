/*
 * Models a cardholder on top of Lnl_Person, registered under the Lnl_Cardholder class name, with
 * contact fields, value-mapped lookups and links to badges, access assignments and the headshot
 * photo. Badges are loaded lazily by querying Lnl_Badge rows whose PERSONID equals this ID, and
 * the result is cached. AccessAssignments is built from those badges with one assignment query per
 * badge key and one access level query per assignment. ID must be set before Badges or
 * AccessAssignments is first read. The grant and removal methods pass each request on to the
 * cached badges.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace GardaVia.LnlOpenAccess
{
    [Serializable]
    [DataContract]
    [LnlClass(Name = "Lnl_Cardholder")]
    public class Lnl_Cardholder : Lnl_Person, ICardholder
    {
        [JsonIgnore]
        public bool IsGrant { get; set; }

        public Lnl_Cardholder()
        {
            this.ValidatePropertyCache();
        }

        //The public properties
        [JsonIgnore]
        public OpenAccessValueMappedProperty BUILDING { get; set; }

        [DataMember]
        public string ADDR1 { get; set; }

        [DataMember]
        public bool ALLOWEDVISITORS { get; set; }
        [DataMember]
        public DateTime? BDATE { get; set; }

        [DataMember]
        public string CITY { get; set; }

        /// <summary>
        /// The value-mapped lookups are left out of JSON; the base SetDefinedProperties assigns
        /// properties of this type directly from matching field properties.
        /// </summary>
        [JsonIgnore]
        public OpenAccessValueMappedProperty DEPT { get; set; }

        [JsonIgnore]
        public OpenAccessValueMappedProperty DIVISION { get; set; }

        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string EXT { get; set; }

        [DataMember]
        public string FLOOR { get; set; }

        /// <summary>
        /// Exposes SSNO under a second name, queried and sent as SSNO, so both properties read and
        /// write one stored value.
        /// </summary>
        [ApiDataQueryField(Name = "SSNO")]
        [ApiField("SSNO")]
        public string CardholderId {
            get
            {
                return this.SSNO;
            }
            set
            {
                this.SSNO = value;
            }
        }

        /// <summary>
        /// String view of the nullable int ID: an ID of 42 reads as "42" and an unset ID as an
        /// empty string, while writing "42" stores 42, writing null stores 0 and a non-numeric
        /// string throws FormatException.
        /// </summary>
        [ApiDataQueryField(Name = "ID", DataType = typeof(int))]
        [ApiField("ID")]
        public string InternalId
        {
            get
            {
                return this.ID.ToString();
            }
            set
            {
                this.ID = Convert.ToInt32(value);
            }
        }

        [JsonIgnore]
        public OpenAccessValueMappedProperty LOCATION { get; set; }

        [DataMember]
        public string OPHONE { get; set; }
        [DataMember]
        public string PHONE { get; set; }

        [DataMember]
        public string STATE { get; set; }

        [JsonIgnore]
        public OpenAccessValueMappedProperty TITLE { get; set; }

        [DataMember]
        public string ZIP { get; set; }

        /// <summary>
        /// Activate and Deactivate always read null and IsActive always reads true; none of the
        /// three can be set.
        /// </summary>
        public DateTime? Activate { get { return null; } }

        public DateTime? Deactivate { get { return null; } }

        public bool? IsActive { get { return true; } }

        List<IBadge> _badges;
        public IEnumerable<IBadge> Badges
        {
            get
            {
                // The first read loads every badge whose PERSONID equals ID through a new OAQuery
                // on OAContext.OaInstance and keeps the list, so later reads make no query until
                // the setter clears it.
                if (this._badges == null)
                {
                    this._badges = new List<IBadge>();
                    this._badges.AddRange(new OAQuery<Lnl_Badge>(OAContext.OaInstance).AsQueryable().Where(b => b.PERSONID == this.ID).ToList());
                }
                return this._badges;
            }
            set
            {
                // A non-null value is copied into a new list; null drops the cache so the next
                // read queries again.
                if (value != null)
                {
                    this._badges = value.ToList();
                }
                else
                {
                    this._badges = null;
                }
            }
        }

        List<IAccessAssignment> _accessAssignments;
        public IEnumerable<IAccessAssignment> AccessAssignments
        {
            get
            {
                // Reading Badges here may trigger the badge query; with no badges the result is
                // null rather than an empty list, and nothing is cached.
                if (this.Badges == null || !this.Badges.Any())
                    return null;

                if (this._accessAssignments == null)
                {
                    this._accessAssignments = new List<IAccessAssignment>();
                    // Each badge must be an Lnl_Badge for this cast; each key costs one query, so
                    // three badges mean three assignment queries.
                    var badgeKeys = this.Badges.Select(b => ((Lnl_Badge)b).BADGEKEY.Value).ToList();

                    List<Lnl_AccessLevelAssignment> assignments = null;
                    foreach (var bk in badgeKeys)
                    {
                       assignments = new OAQuery<Lnl_AccessLevelAssignment>(OAContext.OaInstance).AsQueryable().Where(a => a.BadgeKey == bk).ToList();                        
                       this._accessAssignments.AddRange(assignments);
                    }

                    foreach (Lnl_AccessLevelAssignment access in this._accessAssignments.OfType<Lnl_AccessLevelAssignment>())
                    {
                        // Parses each assignment's string AccessLevelId to find its level;
                        // non-numeric text throws FormatException, and a level with no match makes
                        // First throw InvalidOperationException.
                        string name = new OAQuery<Lnl_AccessLevel>(OAContext.OaInstance).AsQueryable().Where(a => a.AccessLevelId == int.Parse(access.AccessLevelId)).First().Name;
                        access.AccessLevelName = name;
                    }
                }

                return this._accessAssignments;
            }
            set
            {
                // Null makes the next read build the list again.
                this._accessAssignments = value?.ToList();
            }
        }

        public ICardholderPhoto PrimaryPhoto {
            get
            {
                return this.Context.ExecuteQuery<Lnl_MultimediaObject>(m => m.PersonID == this.ID && m.Object == 1 && m.Type == 0).FirstOrDefault();
            }
            set { }
        }

        public T GetPropertyValue<T>(string propName)
        {
            // Reads through the inherited GetUserDefinedProperty; null gives default(T), and a
            // value whose runtime type does not fit T throws InvalidCastException naming both
            // types.
            T value = this.GetUserDefinedProperty<T>(propName);

            if(value == null)
            {
                return default(T);
            }

            if (typeof(T).IsAssignableFrom(value.GetType()))
            {
                return value;
            }

            throw new System.InvalidCastException($"Property [{propName}] is of type [{value.GetType().ToString()}] and cannot be cast to requested type [{typeof(T).Name}]");
        }

        public bool AssignAccess(IAccessAssignment assignment)
        {
            foreach (var badge in this.Badges)
            {
                // Inactive badges are skipped, any result of the badge calls is ignored and the
                // method reports true.
                if (!badge.IsActive)
                    continue;

                badge.AssignAccess(assignment, true);
            }

            return true;
        }

        public async Task<bool> AssignAccessAsync(IAccessAssignment assignment)
        {
            List<Task> tasks = new List<Task>();
            foreach (var badge in this.Badges)
            {
                if (!badge.IsActive)
                    continue;

                tasks.Add(badge.AssignAccessAsync(assignment, true));
            }

            // All badge calls start before the await; WhenAll ends once every call has, rethrowing
            // a failure from any of them, and with no active badges it completes at once.
            await Task.WhenAll(tasks);
            return true;
        }

        public bool RemoveAccess(IAccessAssignment assignment)
        {
            foreach (var badge in this.Badges)
            {
                // Unlike the async version, this loop sends the removal to every badge, inactive
                // ones included.
                badge.RemoveAccess(assignment);
            }

            return true;
        }

        public async Task<bool> RemoveAccessAsync(IAccessAssignment assignment)
        {
            List<Task> tasks = new List<Task>();
            foreach (var badge in this.Badges)
            {
                if (!badge.IsActive)
                    continue;

                tasks.Add(badge.RemoveAccessAsync(assignment));
            }

            await Task.WhenAll(tasks);
            return true;
        }

        public T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }
    }
}
