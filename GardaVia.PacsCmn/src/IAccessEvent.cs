/*
 * Contract for an access attempt at a reader: the outcome, whether entry was made, and lookups for
 * related objects.
 */
namespace GardaVia.PacsCmn
{
    public interface IAccessEvent : IEvent
    {
		ICardholder GetCardholder();
		IBadge GetBadge();
		IReader GetReader();
		IPanel GetPanel();

		bool AccessGranted { get; set; }
		bool EntryMade { get; set; }
		/// <summary>
		/// Badge number kept as text here, unlike IBadge.BadgeID, which is a nullable long.
		/// </summary>
		string BadgeId { get; set; }
		int IssueCode { get; set; }
		string ReaderId { get; set; }
		string ToString();
		string CardholderInternalId { get; set; }
	}
}
