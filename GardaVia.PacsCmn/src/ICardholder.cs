/*
 * Contract for a person in the access control system: names, ids, activity state, badges,
 * assignments and primary photo, with property access and access assignment methods.
 */
namespace GardaVia.PacsCmn
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface ICardholder : IAccessControlBaseObject
    {
        string FirstName { get; set; }
        string LastName { get; set; }
        string MiddleName { get; set; }
        /// <summary>
        /// CardholderId and InternalId are separate identifiers; IAccessAssignment links to a
        /// cardholder through the internal one.
        /// </summary>
        string CardholderId { get; set; }
        string InternalId { get; set; }
        string Email { get; set; }
        DateTime LastChanged { get; set; }
        /// <summary>
        /// Activate, Deactivate and IsActive are read-only and nullable, so they may be unknown.
        /// </summary>
        DateTime? Activate { get; }
        DateTime? Deactivate { get; }
        bool? IsActive { get; }

        IEnumerable<IBadge> Badges { get; set; }
        IEnumerable<IAccessAssignment> AccessAssignments { get; }

        ICardholderPhoto PrimaryPhoto { get; set; }

        object GetPropertyValue(string propName);
        T GetPropertyValue<T>(string propName);
        void SetUserDefinedProperty(string propName, object objVal, bool? addIfNotFound = true);
        T StaticFieldName<T>(string fieldName);
        /// <summary>
        /// Returns a bool, unlike IBadge.AssignAccess, which returns the assignment.
        /// </summary>
        bool AssignAccess(IAccessAssignment assignment);

        Task<bool> AssignAccessAsync(IAccessAssignment assignment);
        bool RemoveAccess(IAccessAssignment assignment);

        Task<bool> RemoveAccessAsync(IAccessAssignment assignment);
    }
}
