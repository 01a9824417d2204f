/*
 * Wraps a hardware access event as an IAccessEvent. The Lnl_SecurityEvent base constructor sets
 * the common event fields first; this constructor then copies area, badge and cardholder fields
 * from the same OaHardwareEvent and classifies the result from the alarm name. String-typed
 * interface properties convert to and from the numeric fields. The Get methods query
 * AccessControlContext.Instance for the related cardholder, badge, reader and panel, and return
 * null when nothing matches.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Flurl;
using System;
using System.Linq;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_AccessEvent")]
    [LnlHardwareEvent]
    public class Lnl_AccessEvent : Lnl_SecurityEvent, IAccessEvent
    {
        public OaHardwareEvent HardwareEvent { get; set; }
        public AccessResults AccessResult { get; set; }
        public int AreaEnteredId { get; set; }
        public int AreaExitedId { get; set; }
        public string AreaEnteredName { get; set; }
        public string AreaExitedName { get; set; }
        public string AssetId { get; set; }
        public bool CardholderEntered { get; set; }
        public long CardNumber { get; set; }
        public bool Duress { get; set; }
        public int ElevatorFloor { get; set; }
        public string ExtendedId { get; set; }
        public int FacilityCode { get; set; }
        public bool IsReadableCard { get; set; }
        public int CardholderEmpId { get; set; }
        public int BadgeKey { get; set; }
        public int IssueCode { get; set; }

        /// <summary>
        /// The setter discards its value, so this can only change through AccessResult.
        /// </summary>
        public bool AccessGranted { get => AccessResult == AccessResults.Granted; set { } }
        public bool EntryMade { get; set; }
        public string BadgeId
        {
            // Round-trips through CardNumber, so setting a non-numeric string throws
            // FormatException from Convert.ToInt64.
            get => CardNumber.ToString();
            set => CardNumber = System.Convert.ToInt64(value);
        }
        public string ReaderId
        {
            get => DeviceId.ToString();
            set => DeviceId = System.Convert.ToInt32(value);
        }

        public Lnl_AccessEvent(OaHardwareEvent inEvent) : base(inEvent)
        {
            HardwareEvent = inEvent;
            Description = inEvent.Description;
            AreaEnteredId = inEvent.area_entering_id;
            AreaExitedId = inEvent.area_exiting_id;
            AreaEnteredName = inEvent.area_entering_name;
            AreaExitedName = inEvent.area_exiting_name;
            CardholderEntered = inEvent.access_granted_entry_made;
            // The string badge number wins when it is non-empty; only otherwise is the numeric
            // badge_id used.
            if (!string.IsNullOrEmpty(inEvent.badge_id_str))
            {
                CardNumber = System.Convert.ToInt64(inEvent.badge_id_str);
            }
            else
            {
                CardNumber = inEvent.badge_id;
            }

            ExtendedId = inEvent.badge_extended_id;
            IssueCode = inEvent.badge_issue_code;
            EntryMade = inEvent.access_granted_entry_made;
            CardholderEmpId = inEvent.cardholder_key;
            // Convert.ToInt32 yields 0 for a null string but throws for an empty or non-numeric
            // one.
            BadgeKey = System.Convert.ToInt32(inEvent.badge_key_str);

            // This is a substring match checked in this order, so a name containing both words
            // counts as Granted and one containing neither is Unknown.
            if (inEvent.alarm_name.Contains("Granted"))
                AccessResult = AccessResults.Granted;
            else if (inEvent.alarm_name.Contains("Denied"))
                AccessResult = AccessResults.Denied;
            else
                AccessResult = AccessResults.Unknown;
        }


        public string CardholderInternalId
        {
            get { return CardholderEmpId.ToString(); }
            set { CardholderEmpId = System.Convert.ToInt32(value); }
        }

        public ICardholder GetCardholder()
        {
            return AccessControlContext.Instance.ExecuteQuery<Lnl_Cardholder>(c => c.ID == CardholderEmpId).FirstOrDefault();
        }
        public IBadge GetBadge()
        {
            // Matches on BadgeKey, not on CardNumber.
            return AccessControlContext.Instance.ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == BadgeKey).FirstOrDefault();
        }
        public IReader GetReader()
        {
            // Both sides are compared as strings: PanelId is formatted as text and ReaderId is
            // DeviceId as text, so panel 12 with device 3 matches PanelID "12" and ReaderID "3".
            return AccessControlContext.Instance.ExecuteQuery<Lnl_Reader>(r => r.PanelID == this.PanelId.ToString() && r.ReaderID == this.ReaderId).FirstOrDefault();
        }

        public IPanel GetPanel()
        {
            return AccessControlContext.Instance.ExecuteQuery<Lnl_Panel>(p => p.PanelID == PanelId.ToString()).FirstOrDefault();
        }
    }
}
