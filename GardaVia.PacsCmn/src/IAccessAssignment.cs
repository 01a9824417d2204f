/*
 * Contract for granting one access level to a cardholder's badge within an optional time window.
 */
namespace GardaVia.PacsCmn
{
	using System;
	using System.Collections.Generic;

	public interface IAccessAssignment : IAccessControlBaseObject, IDisposable
	{
		string Id { get; set; }
		string CardholderInternalId { get; set; }
		/// <summary>
		/// Nullable, so a badge number may be absent while BadgeInternalId still identifies it.
		/// </summary>
		long? BadgeId { get; set; }
		string BadgeInternalId { get; set; }
		string AccessLevelId { get; set; }
		string AccessLevelName { get; set; }
		DateTime? ActivateDate { get; set; }
		DateTime? DeactivateDate { get; set; }

		ICardholder GetCardholder();
		IEnumerable<IBadge> GetBadges();

		/// <summary>
		/// Holds the error when an assignment fails, in place of throwing.
		/// </summary>
		Exception AssignmentException { get; set; }
	}
}
