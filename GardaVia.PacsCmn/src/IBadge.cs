/*
 * Contract for one badge: number, status, type, activation window and PIN, with methods to add and
 * remove access assignments and to read or set named properties.
 */
namespace GardaVia.PacsCmn
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IBadge : IAccessControlBaseObject
    {
        long? BadgeID { get; set; }
        int IssueCode { get; set; }

        IValueMappedProperty BadgeStatus { get; set; }
        IValueMappedProperty BadgeType { get; set; }



        /// <summary>
        /// Non-nullable here, unlike the nullable dates on IAccessAssignment.
        /// </summary>
        DateTime ActivateDate { get; set; }
        DateTime DeactivateDate { get; set; }

        DateTime? LASTCHANGED { get; set; }
        string PIN { get; set; }
        bool IsActive { get; set; }
        int EmbossedId { get; set; }
        string CardFormat { get; set; }
        string CardholderID { get; set; }

        string InternalBadgeId { get; set; }
        int? FacilityCode { get; set; }
        /// <summary>
        /// Read-only; assignments change through AssignAccess and RemoveAccess, not by setting the
        /// collection.
        /// </summary>
        IEnumerable<IAccessAssignment> AccessAssignments { get; }

        /// <summary>
        /// updateExisting defaults to true; the result is an IAccessAssignment, whose
        /// AssignmentException can carry a failure.
        /// </summary>
        IAccessAssignment AssignAccess(IAccessAssignment accessAssignment, bool updateExisting = true);
        Task<IAccessAssignment> AssignAccessAsync(IAccessAssignment access, bool updateExisting = true);
        void RemoveAccess(IAccessAssignment accessAssignment);
        Task RemoveAccessAsync(IAccessAssignment accessAssignment);
        /// <summary>
        /// addIfNotFound is a nullable bool that defaults to true.
        /// </summary>
        void SetUserDefinedProperty(string propName, object objVal, bool? addIfNotFound = true);
        object GetPropertyValue(string propName);
        T GetPropertyValue<T>(string propName);
    }
}
