/*
 * Describes an area by Id, AreaType and Name, and moves a badge into an area by calling the
 * server-side MoveBadge method through OAContext.OaInstance. MoveBadge and MoveBadgeAsync build
 * the same request. BadgeId and AreaId are always sent, and PanelId, ReaderId, SegmentId and
 * UTCTime only when they are non-null. The target area is the areaId argument, not this instance's
 * Id.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Area")]
    public class Lnl_Area : OpenAccessBaseObject
    {
        [OaKeyField]
        public int Id { get; set; }

        public AreaTypes AreaType { get; set; }
        public string Name { get; set; }

        public void MoveBadge(int areaId, long badgeId, int? panelId, int? readerId, int? segmentId = 0, DateTime? utcTime = null)
        {
            // No properties are sent, so this map stays empty and only the in-parameters carry
            // data.
            Dictionary<string, string> propertyMap = new Dictionary<string, string>();
            Dictionary<string, object> parameterMap = new Dictionary<string, object>()
            {
                { "BadgeId", badgeId },
                { "AreaId", areaId }
            };
            if (panelId != null) { parameterMap.Add("PanelId", panelId); }
            if (readerId != null) parameterMap.Add("ReaderId", readerId);
            // segmentId defaults to 0, so SegmentId=0 is sent unless the caller passes null
            // explicitly.
            if (segmentId != null) parameterMap.Add("SegmentId", segmentId);
            if (utcTime != null) parameterMap.Add("UTCTime", utcTime.Value);

            var request = new GardaVia.LnlOpenAccess.ExecuteMethodRequest()
            {
                method_name = "MoveBadge",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = propertyMap,
                in_parameter_value_map = parameterMap,
                
            };

            // The response is discarded, so this overload returns nothing about the move's
            // outcome.
            var resp = OAContext.OaInstance.ExecuteMethod(request);
        }

        public System.Threading.Tasks.Task MoveBadgeAsync(int areaId, long badgeId, int? panelId, int? readerId, int? segmentId = 0, DateTime? utcTime = null)
        {
            Dictionary<string, string> propertyMap = new Dictionary<string, string>();
            Dictionary<string, object> parameterMap = new Dictionary<string, object>()
            {
                { "BadgeId", badgeId },
                { "AreaId", areaId }
            };
            if (panelId != null) { parameterMap.Add("PanelId", panelId); }
            if (readerId != null) parameterMap.Add("ReaderId", readerId);
            if (segmentId != null) parameterMap.Add("SegmentId", segmentId);
            if (utcTime != null) parameterMap.Add("UTCTime", utcTime.Value);

            var request = new GardaVia.LnlOpenAccess.ExecuteMethodRequest()
            {
                method_name = "MoveBadge",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = propertyMap,
                in_parameter_value_map = parameterMap,

            };

            // The task is returned without being awaited, so callers must await it to see the
            // result or any failure.
            return OAContext.OaInstance.ExecuteMethodAsync(request);
        }
    }
}
