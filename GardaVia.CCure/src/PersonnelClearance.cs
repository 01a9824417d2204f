using GardaVia.PacsCmn;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelClearancePairBase", "")]
    [GardaVia.Attributes.RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class PersonnelClearance : CCureBaseObject, IAccessAssignment
    {
        public long PersonnelID { get; set; }
        public long ClearanceID { get; set; }
        DateTime? _startDateTime;
        /// <summary>
        /// Day and time from which the access assignment is valid. A date of 1 January 1970 is treated as not set.
        /// </summary>
        public DateTime? StartDateTime
        {
            get => _startDateTime;
            set
            {
                // Compared by day, so any time on 1 January 1970, such as 08:00 that day, is
                // stored as null.
                if (value.HasValue && value.Value.Date == new DateTime(1970, 1, 1))
                {
                    _startDateTime = null;
                }
                else
                {
                    _startDateTime = value;
                }
            }
        }
        DateTime? _endDateTime;
        /// <summary>
        /// Day and time at which the access assignment stops being valid. A date of 1 January 1970 is treated as not set.
        /// </summary>
        public DateTime? EndDateTime
        {
            get => _endDateTime;
            set
            {
                if (value.HasValue && value.Value.Date == new DateTime(1970, 1, 1))
                {
                    _endDateTime = null;
                }
                else
                {
                    _endDateTime = value;
                }
            }
        }
        public bool ParentIsDeleted { get; set; }

        string IAccessAssignment.CardholderInternalId { get => PersonnelID.ToString(); set => PersonnelID = Convert.ToInt32(value); }
        /// <summary>
        /// This assignment is per person rather than per badge, so both badge IDs read as -1 and
        /// writes are ignored.
        /// </summary>
        long? IAccessAssignment.BadgeId { get => -1; set { } }
        string IAccessAssignment.BadgeInternalId { get => "-1"; set { } }
        /// <summary>
        /// Convert.ToInt32 throws OverflowException for values beyond int range even though
        /// ClearanceID is a long.
        /// </summary>
        string IAccessAssignment.AccessLevelId { get => ClearanceID.ToString(); set => ClearanceID = Convert.ToInt32(value); }
        string IAccessAssignment.AccessLevelName { get; set; }
        DateTime? IAccessAssignment.ActivateDate { get => StartDateTime; set => StartDateTime = value; }
        DateTime? IAccessAssignment.DeactivateDate { get => EndDateTime; set => EndDateTime = value; }
        public string Id { get; set; }
        public Exception AssignmentException
        {
            get; set;
        }

        /// <summary>
        /// Returns the cardholder (personnel) for this access assignment (personnel clearance pair) object.
        /// </summary>
        /// <returns>Cardholder (personnel) object.</returns>
        public ICardholder GetCardholder()
        {
            // First throws InvalidOperationException when no personnel matches PersonnelID.
            return AccessControlContext.Instance.ExecuteQuery<Personnel>(p => p.ObjectID == PersonnelID).First();
        }

        public IEnumerable<IBadge> GetBadges()
        {
            var cardholder = GetCardholder();
            // Each call runs a fresh cardholder query before reading its badges.
            return cardholder.Badges;
        }
    }
}
