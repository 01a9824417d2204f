/*
 * Holds one logged access control event with its result, alarm colours and priority, badge,
 * cardholder, controller and device details, event type and text, and timestamp. It uses
 * snake_case property names and has no LnlClass attribute. GetCardholder resolves the event's
 * cardholder_key to the matching Lnl_Cardholder.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;
using System.Linq;

namespace GardaVia.LnlOpenAccess
{
    public class LoggedEvents : OpenAccessBaseObject
    {
        /// <summary>
        /// Public Properties
        /// </summary>
        public int access_result { get; set; }

        /// <summary>
        /// Alarm colours are split into separate red, green and blue channel ints, one set for the
        /// alarm and one for its acknowledgement.
        /// </summary>
        public int alarm_ack_blue_channel { get; set; }

        public int alarm_ack_green_channel { get; set; }

        public int alarm_ack_red_channel { get; set; }

        public int alarm_blue_channel { get; set; }

        public int alarm_green_channel { get; set; }

        public int alarm_priority { get; set; }

        public int alarm_red_channel { get; set; }

        public int asset_id { get; set; }

        public int badge_id { get; set; }

        public string badge_id_str { get; set; }

        public int badge_issue_code { get; set; }

        public bool cardholder_entered { get; set; }

        public string cardholder_first_name { get; set; }

        public int cardholder_key { get; set; }

        public string cardholder_last_name { get; set; }

        public int controller_id { get; set; }

        public string controller_name { get; set; }

        public string description { get; set; }

        public int device_id { get; set; }

        public string device_name { get; set; }

        public bool duress { get; set; }

        public string event_source_name { get; set; }

        public int event_subtype { get; set; }

        public string event_text { get; set; }

        public int event_type { get; set; }

        public bool must_acknowledge { get; set; }

        public bool must_mark_in_progress { get; set; }

        public int serial_number { get; set; }

        public int subdevice_id { get; set; }

        public DateTime timestamp { get; set; }

        public Lnl_Cardholder GetCardholder()
        {
           // Queries through the shared AccessControlContext.Instance rather than this object's
           // Context, comparing cardholder_key with the nullable ID; with no match it returns
           // null.
           return AccessControlContext.Instance.ExecuteQuery<Lnl_Cardholder>(c => c.ID == this.cardholder_key).FirstOrDefault();
        }
    }
}
