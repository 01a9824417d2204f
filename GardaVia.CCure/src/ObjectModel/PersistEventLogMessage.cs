/*
 * Carries one event log entry to be POSTed to v2/events/PersistEventLogMessage. The lowercase
 * properties hold the application name, the event and operator identity and the message text.
 * GetFormData turns them into form fields, while GetQueryParams returns an empty set, so nothing
 * is added to the URL.
 */
using GardaVia.Attributes;
using System;
using System.Collections.Generic;

namespace GardaVia.CCure.ObjectModel
{
    [RestApiCommand(BaseUrl = "v2/events/PersistEventLogMessage", HttpVerb = "POST")]
    public class PersistEventLogMessage : ICCurePostableObject
    {
        public string appName { get; set; }
        public int eventID { get; set; }
        public string eventName { get; set; }
        public string operatorGUID { get; set; }
        public string eventGUID { get; set; }
        public int operatorID { get; set; }
        public string operatorName { get; set; }
        public string logMessage { get; set; }

        DateTime ICCurePostableObject.FromDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        DateTime ICCurePostableObject.ToDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int PageSize { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int PageNumber { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string ICCurePostableObject.SearchType => throw new NotImplementedException();
        string ICCurePostableObject.MessageType => throw new NotImplementedException();

        /// <summary>
        /// Emits all eight fields in a fixed order, with keys spelled exactly as the properties.
        /// The two int IDs go through ToString, so unset values are sent as "0". Unset strings are
        /// still added, as pairs with a null value, rather than left out. For example, eventID 17
        /// yields the pair ("eventID", "17").
        /// </summary>
        public List<KeyValuePair<string, string>> GetFormData()
        {
            var formData = new List<KeyValuePair<string, string>>();
            formData.Add(new KeyValuePair<string, string>("appName", appName));
            formData.Add(new KeyValuePair<string, string>("eventID", eventID.ToString()));
            formData.Add(new KeyValuePair<string, string>("eventName", eventName));
            formData.Add(new KeyValuePair<string, string>("operatorGUID", operatorGUID));
            formData.Add(new KeyValuePair<string, string>("eventGUID", eventGUID));
            formData.Add(new KeyValuePair<string, string>("operatorID", operatorID.ToString()));
            formData.Add(new KeyValuePair<string, string>("operatorName", operatorName));
            formData.Add(new KeyValuePair<string, string>("logMessage", logMessage));

            return formData;
        }

        /// <summary>
        /// Returns a new empty dictionary on each call, so all of the data travels in the form
        /// body.
        /// </summary>
        public Dictionary<string, string> GetQueryParams()
        {
            return new Dictionary<string, string>();
        }
    }
}
