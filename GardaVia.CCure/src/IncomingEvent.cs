/*
 * Sends an event message to the journal by POST to Journal/LogMessage. The sender reads
 * GetFormData for the form body and GetQueryParams for the URL. Here the query is empty, and the
 * only data sent is the inherited Description under the Message key. The date, paging and search
 * members of the postable contract throw whenever they are touched, so only the two methods can be
 * used.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;
using System;
using System.Collections.Generic;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Journal/LogMessage", HttpVerb = "POST")]
    public class IncomingEvent : PacsIncomingEvent, ICCurePostableObject
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public IncomingEvent() : base()
        {
        }

        /// <summary>
        /// These are explicit implementations, so they appear only through the interface; reading
        /// or writing any of them throws NotImplementedException.
        /// </summary>
        DateTime ICCurePostableObject.FromDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        DateTime ICCurePostableObject.ToDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        int ICCurePostableObject.PageSize { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        int ICCurePostableObject.PageNumber { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string ICCurePostableObject.SearchType => throw new NotImplementedException();
        string ICCurePostableObject.MessageType => throw new NotImplementedException();

        /// <summary>
        /// Description is inherited from the base event and is placed in the body as is.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFormData()
        {
            List<KeyValuePair<string, string>> pValues = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Message", Description)
            };

            return pValues;
        }

        public Dictionary<string, string> GetQueryParams()
        {
            return new Dictionary<string, string>();
        }
    }
}
