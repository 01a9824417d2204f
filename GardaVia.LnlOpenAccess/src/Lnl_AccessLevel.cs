using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using GardaVia.Attributes;
using System.Diagnostics;
using GardaVia.Logging;
using Flurl;
using Flurl.Http;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// This class implements GardaVia.PacsCmn.IAccessLevel
    /// </summary>
    [LnlClass(Name = "Lnl_AccessLevel")]
    [DataContract]
    public class Lnl_AccessLevel : OpenAccessBaseObject, IAccessLevel
    {
        // The logging class for this class
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// gets/sets primary key for access level object as the string type to support oa API requirements
        /// </summary>
        [DataMember]
        [OaKeyField]
        public string Id { get; set; }

        /// <summary>
        /// Gets the access level id as an integer
        /// </summary>
        [ApiDataQueryFieldAttribute(Name = "Id")]
        public int AccessLevelId
        {
            // Throws FormatException when Id is null or non-numeric, so Id must hold an integer
            // string before this is read.
            get => int.Parse(Id);
            set => Id = value.ToString();
        }

        /// <summary>
        /// Gets or sets the SegmentId that this access level is associated with
        /// </summary>
        [JsonIgnore]
        public int SegmentId { get; set; }
        /// <summary>
        /// Gets or sets the name of this access level
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating if this access level has command authority.
        /// true = has COmmand Authority, false = Does not have COmmand authority.
        /// </summary>
        [DataMember]
        public bool HasCommandAuthority { get; set; }
        /// <summary>
        /// Gets or sets a value indicating if the badge that is assigned should be sent to
        /// a badge reader when using this access level.
        /// </summary>
        [DataMember]
        public bool DownloadToIntelligentReaders { get; set; }
        /// <summary>
        /// Gets or sets a boolean value indicating if the first badge being swiped should unlock the
        /// access level.  This is also caleld the shunt reader access level.
        /// </summary>
        [DataMember]
        public bool FirstCardUnlock { get; set; }
        /// <summary>
        /// Get or sets a boolean value indicating if this access level is available for request.
        /// </summary>
        [DataMember]
        public bool AvailableForRequest { get; set; }
        /// <summary>
        /// Queries the LNL System to determine the Segment ID that this AccessLevel belongs to and returns the ISegment instance.
        /// If this is working against a single segment LNL system, the returned ISegment instance will be for Segment 0, unless the
        /// named segment is the Default Segment.
        /// </summary>
        /// <returns>the ISegment instance of</returns>
        public ISegment GetSegment()
        {
            // Converted up front so the query compares strings, as Lnl_Segment.Id is compared as a
            // string here.
            string segStr = this.SegmentId.ToString();
            /// This is explicilty calling the OaInstance.ExecuteQuery in case the 
            /// default segment has been changed for the OaInstance at runtime (in case of multiple segments, where
            /// the driver is supporting more than on segment at a time).
            return OAContext.OaInstance.ExecuteQuery<Lnl_Segment>(s => s.Id == segStr).FirstOrDefault();
        }

        /// <summary>
        /// Overwrites all reader assignments to the enumeration of assignments provided.
        /// To clear any readers from this access level, call this with an empty enumerable list (IEnumerable).
        /// </summary>
        /// <param name="assignments">new listing of readers, and timezones to assign to this
        /// access level.</param>
        /// <returns>True on success, False on an error</returns>
        public bool SetReaderAssignments(IEnumerable<Lnl_AccessLevelReaderAssignment> assignments)
        {
            // The body always has a readers list, possibly empty, which replaces every reader
            // assignment on the level.
            AccessLevelReaderAssignmentContainer bodyContainer = new AccessLevelReaderAssignmentContainer();
            bodyContainer.readers = new List<AccessLevelReaderAssignmentEntry>();
            foreach (var assignment in assignments)
            {
                var readerEntry = new AccessLevelReaderAssignmentEntry();
                // Convert.ToInt32 accepts the int values as they are; the body sends reader, panel
                // and timezone ids only, so the assignment's AccessLevelId is not used.
                readerEntry.reader_id = Convert.ToInt32(assignment.ReaderId);
                readerEntry.panel_id = Convert.ToInt32(assignment.PanelId);
                readerEntry.timezone_id = Convert.ToInt32(assignment.TimeZoneId);
                bodyContainer.readers.Add(readerEntry);
            }
            string json = JsonConvert.SerializeObject(bodyContainer,Formatting.Indented);
            log.Debug("assign readers to access level [" + this.Id + "] data: [" + json + "]"); 
            // The target is the access-levels path plus this level's Id, with no URL encoding
            // applied to either segment.
            var flurl = OAContext.OaInstance.ApiAddress
                .AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.PUTACCESSLEVELS),false)
                .AppendPathSegment(Id, false);

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Blocks on .Result, so a failed request surfaces as an AggregateException instead of
            // a false return.
            var resp = OAContext.OaInstance.WebClient.Post(flurl, "PUT", json,false).Result;
            sw.Stop();
            // The request id is created after the response arrives, so it only pairs the Debug and
            // Trace lines for this call.
            var reqId = Guid.NewGuid().ToString();
            log.Debug($"Response recieved from request {reqId}, url: [{flurl}], [{sw.Elapsed.ToString()}]");
            log.Trace($"Response from request {reqId} [{flurl}]: {resp}");
            // Returns true whenever Post completes without throwing; the response content is only
            // logged.
            return true;
        }
    }

    /// <summary>
    /// Lower-case property names give the JSON field names readers, reader_id, panel_id and
    /// timezone_id.
    /// </summary>
    public class AccessLevelReaderAssignmentContainer
    {
        public List<AccessLevelReaderAssignmentEntry> readers { get; set; }
    }
    /// <summary>
    /// entity class for json assignment of reader to access level
    /// </summary>
    public class AccessLevelReaderAssignmentEntry
    {
        public int reader_id { get; set; }
        public int panel_id { get; set; }
        public int timezone_id { get; set; }
    }
}
