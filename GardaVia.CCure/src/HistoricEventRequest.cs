/*
 * Requests general journal messages from the same Journal/LoadHistoricalMessagesBasic endpoint as
 * the access request, with results typed as JournalEvent. It covers a fixed list of system,
 * operator, intrusion, video and other activity formats that does not include the card admitted
 * and card rejected messages. Unlike the access request, every filter here is settable, the page
 * size comes from CCureContext.DEFAULT_PAGE_SIZE, and an ObjectType field is added to the form
 * data.
 */
using System;
using System.Collections.Generic;
using GardaVia.Attributes;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Journal/LoadHistoricalMessagesBasic", HttpVerb = "POST", ReturnType = typeof(JournalEvent))]
    public class HistoricEventRequest : ICCurePostableObject
    {
        public HistoricAccessEvent ResponseObject { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        public List<KeyValuePair<string, string>> GetFormData()
        {
            var formData = new List<KeyValuePair<string, string>>();
            // Fields are sent in this fixed order, and ObjectType is included even when it holds
            // its empty default.
            formData.Add(new KeyValuePair<string, string>("MessageType", MessageType));
            formData.Add(new KeyValuePair<string, string>("fromDate", FromDate.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            formData.Add(new KeyValuePair<string, string>("toDate", ToDate.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            formData.Add(new KeyValuePair<string, string>("PageSize", PageSize.ToString()));
            formData.Add(new KeyValuePair<string, string>("PageNumber", PageNumber.ToString()));
            formData.Add(new KeyValuePair<string, string>("SearchType", SearchType));
            formData.Add(new KeyValuePair<string, string>("ObjectType", ObjectType));
            return formData;
        }

        public Dictionary<string, string> GetQueryParams()
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// GetFormData above reads these properties; the defaults ask for page 1 of the Journal
        /// search.
        /// </summary>
        public int PageSize { get; set; } = CCureContext.DEFAULT_PAGE_SIZE;
        public int PageNumber { get; set; } = 1;
        public string SearchType { get; set; } = "Journal";
        /// <summary>
        /// A comma-separated list of log message format type names, sent as a single MessageType
        /// field. A type is added or removed by editing this list.
        /// </summary>
        public string MessageType { get; set; } = "SoftwareHouse.NextGen.Common.LogMessageFormats.DoubleSwipe,SoftwareHouse.CrossFire.Common.LogMessageFormats.SystemActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.OperatorLogin,SoftwareHouse.CrossFire.Common.LogMessageFormats.NetVideoActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.IntrusionZoneError,SoftwareHouse.CrossFire.Common.LogMessageFormats.ManualActionActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.GuardTourActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.TemporaryCredentialActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.VisitorManagementActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.IntrusionZoneActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.LogMigrationActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState,SoftwareHouse.NextGen.Common.LogMessageFormats.HighAssuranceReaderActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.EmailErrorActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.AreaActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.EventAssessMessage,SoftwareHouse.CrossFire.Common.LogMessageFormats.JournalSystemActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.OperatorActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.SystemError,SoftwareHouse.CrossFire.Common.LogMessageFormats.LogJournalTriggerActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.FirmwareFlashActivity,SoftwareHouse.NextGen.Common.LogMessageFormats.KeypadCommandActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.LogMessage,SoftwareHouse.CrossFire.Common.LogMessageFormats.LogAuditTriggerActivity,SoftwareHouse.CrossFire.Common.LogMessageFormats.ApplicationServerActivity";
        public string ObjectType { get; set; } = string.Empty;
    }
}
