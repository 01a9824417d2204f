/*
 * Asks Journal/LoadHistoricalMessagesBasic for card admitted and card rejected journal messages
 * within a time window, and the ReturnType on the attribute types the results as
 * HistoricAccessEvent. Paging starts at page 1 with 1000 messages per page. Everything is sent as
 * form data, with no query parameters.
 */
using System;
using System.Collections.Generic;
using GardaVia.Attributes;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Journal/LoadHistoricalMessagesBasic", HttpVerb = "POST", ReturnType = typeof(HistoricAccessEvent))]
    public class HistoricAccessRequest : ICCurePostableObject
    {
        public HistoricAccessEvent ResponseObject { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int PageSize { get; set; } = 1000;
        public int PageNumber { get; set; } = 1;
        public string SearchType { get => "Journal"; }
        public string MessageType { get => "SoftwareHouse.NextGen.Common.LogMessageFormats.CardRejected,SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted"; }

        public List<KeyValuePair<string, string>> GetFormData()
        {
            var formData = new List<KeyValuePair<string, string>>();
            formData.Add(new KeyValuePair<string, string>("MessageType", MessageType));
            // Both bounds use the same pattern: year-month-day, a literal T, a 24-hour time and a
            // trailing Z character.
            formData.Add(new KeyValuePair<string, string>("fromDate", FromDate.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            formData.Add(new KeyValuePair<string, string>("toDate", ToDate.ToString("yyyy-MM-ddTHH:mm:ssZ")));
            formData.Add(new KeyValuePair<string, string>("PageSize", PageSize.ToString()));
            formData.Add(new KeyValuePair<string, string>("PageNumber", PageNumber.ToString()));
            formData.Add(new KeyValuePair<string, string>("SearchType", SearchType));
            return formData;
        }

        public Dictionary<string, string> GetQueryParams()
        {
            return new Dictionary<string, string>();
        }
    }
}
