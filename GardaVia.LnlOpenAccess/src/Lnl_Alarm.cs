/*
 * Maps alarm data to the PACS alarm interface. The OaEventField attributes name the source fields,
 * and Id, taken from alarm_id, is marked as the key field; EventParamDescription carries no
 * mapping.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Alarm")]
    public class Lnl_Alarm : OpenAccessBaseObject, IAlarm
    {
        [OaEventField("alarm_name")]
        public string Description { get; set; }

        public string EventParamDescription { get; set; }

        [OaEventField("alarm_active_alarm")]
        public bool IsActive { get; set; }

        [OaEventField("alarm_must_acknowledge")]
        public bool MustAcknowledge { get; set; }

        [OaEventField("alarm_priority")]
        public int Priority { get; set; }


        [OaEventField("alarm_id")]
        [OaKeyField]
        public int Id { get; set; }
    }
}
