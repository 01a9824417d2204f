/*
 * Defines the abstract cardholder record that providers implement: name, internal id, change and
 * activation dates, badges and access assignments. Derived classes must supply the badge and
 * assignment collections, synchronous and async access assignment and removal, and untyped
 * property lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GardaVia.PacsCmn
{
    public abstract class PacsCardholder : AccessControlBaseObject
    {
        public virtual string FirstName { get; set; }
        public virtual string LastName { get; set; }
        public virtual string InternalId { get; set; }
        public virtual DateTime LastChanged { get; set; }
        public virtual DateTime? Activate { get; set; }
        public virtual DateTime? Deactivate { get; set; }
        /// <summary>
        /// The base getter always returns true, whatever Activate and Deactivate hold, and the
        /// property has no setter.
        /// </summary>
        public virtual bool? IsActive { get
            {
                return true;
            }
        }

        public abstract IEnumerable<IBadge> Badges { get; set; }
        public abstract IEnumerable<IAccessAssignment> AccessAssignments { get; set; }

        /// <summary>
        /// replaceExisitng defaults to true in both the synchronous and the async form.
        /// </summary>
        public abstract bool TryToAssignAccess(IAccessAssignment accessAssignment, out IEnumerable<IAccessAssignment> assignedAccess, bool replaceExisitng = true);
        public abstract Task<IEnumerable<IAccessAssignment>> TryToAssignAccessAsync(IAccessAssignment accessAssignment, bool replaceExisitng = true);

        public abstract void RemoveAccess(params IAccessAssignment[] accessAssignments);
        public abstract Task RemoveAccessAsync(params IAccessAssignment[] accessAssignments);

        public abstract object GetPropertyValue(string propName);

        /// <summary>
        /// The typed lookup throws in the base, while StaticFieldName returns default(T), which is
        /// null or zero, until overridden.
        /// </summary>
        public virtual T GetPropertyValue<T>(string propName)
        {
            throw new NotImplementedException();
        }

        public virtual T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }

    }
}
