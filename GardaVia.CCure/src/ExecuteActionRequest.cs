/*
 * Builds the POST body and query string that run an action through the Actions/ExecuteAction
 * endpoint. The constructor takes the action type name, and GetQueryParams sends it as
 * actionTypeFullName. GetFormData turns the target, priority, optional time window and
 * instructions into a source name plus two parallel lists of property names and values. The paging
 * and date members shared with the journal requests have no meaning here and throw
 * NotSupportedException on any access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    [RestApiCommandAttribute(BaseUrl = "Actions/ExecuteAction", HttpVerb = "POST")]
    public class ExecuteActionRequest : ICCurePostableObject
    {
        public string TargetType { get; set; }
        public string TargetID { get; set; }
        public long Priority { get; set; }
        public DateTime? StartTime { get; set; } = null;
        public DateTime? EndTime { get; set; } = null;
        public string Instructions { get; set; }
        /// <summary>
        /// Read from the shared context when the request is constructed; a caller can still
        /// overwrite it before GetFormData runs.
        /// </summary>
        public string SourceName { get; set; } = AccessControlContext.Instance.ApplicationID;

        /// <summary>
        /// These six members exist only for the shared postable-request shape, and getting or
        /// setting any of them throws, so code that handles requests generically must not touch
        /// them for this type.
        /// </summary>
        public DateTime FromDate { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public DateTime ToDate { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public int PageSize { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public int PageNumber { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public string SearchType { get => throw new NotSupportedException(); }
        public string MessageType { get => throw new NotSupportedException(); }

        private string _typeFullName = string.Empty;

        public ExecuteActionRequest(string typeFullName)
        {
            _typeFullName = typeFullName;
        }


        /// <summary>
        /// PropertyNames[] and PropertyValues[] are matched by position. Every optional name added
        /// here needs its value added in the same order further down, or every value after it is
        /// paired with the wrong name.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFormData()
        {
            var formData = new List<KeyValuePair<string, string>>();
            formData.Add(new KeyValuePair<string, string>("SourceName", SourceName));
            formData.Add(new KeyValuePair<string, string>("PropertyNames[]", "TargetType"));
            formData.Add(new KeyValuePair<string, string>("PropertyNames[]", "TargetID"));
            formData.Add(new KeyValuePair<string, string>("PropertyNames[]", "Priority"));
            // StartTime and EndTime become names only when they have a value. With StartTime set
            // and EndTime null, the names are TargetType, TargetID, Priority, StartTime and
            // Instructions, and the values below follow that same five-entry order.
            if (StartTime.HasValue)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyNames[]", "StartTime"));
            }
            if (EndTime.HasValue)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyNames[]", "EndTime"));
            }
            formData.Add(new KeyValuePair<string, string>("PropertyNames[]", "Instructions"));
            formData.Add(new KeyValuePair<string, string>("PropertyValues[]", TargetType));
            formData.Add(new KeyValuePair<string, string>("PropertyValues[]", TargetID));
            formData.Add(new KeyValuePair<string, string>("PropertyValues[]", Priority.ToString()));

            if (StartTime.HasValue)
            {
                // The date is written month first with a 24-hour clock, for example 03/07/2024
                // 14:05:00, with slashes whatever the current culture; no time zone is added.
                formData.Add(new KeyValuePair<string, string>("PropertyValues[]", StartTime.Value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
            }
            if (EndTime.HasValue)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyValues[]", EndTime.Value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
            }
            // Instructions is always the last value, matching its place as the last name. A null
            // Instructions or TargetType is added as a null value rather than left out, so
            // positions still line up.
            formData.Add(new KeyValuePair<string, string>("PropertyValues[]", Instructions));
            return formData;
        }

        public Dictionary<string, string> GetQueryParams()
        {
            var ret = new Dictionary<string, string>();
            // A null typeFullName is stored as a null value under this key, because the
            // constructor does no check.
            ret.Add("actionTypeFullName", _typeFullName);
            return ret;
        }

    }
}
