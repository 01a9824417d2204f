/*
 * Sends incoming events into the access control system by invoking the SendIncomingEvent method of
 * the Lnl_IncomingEvent class through an OAContext. All three methods build the same nine named
 * input parameters plus an empty property map into an ExecuteMethodRequest, taking the type name
 * from the LnlClass attribute. Each falls back to OAContext.OaInstance when no context is given.
 * The parameter-object overload first merges Description and AdditionalText into one multi-line
 * description, and it writes those values and the chosen context back onto the object passed in.
 */
using GardaVia.LnlOpenAccess.ZenlerelModels;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_IncomingEvent")]
    public class Lnl_IncomingEvent : PacsIncomingEvent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Waits on ExecuteMethod and discards the returned string, so nothing from the reply
        /// reaches the caller.
        /// </summary>
        public static void SendIncomingEvent(string source, string device, string subdevice, string description, DateTime? eventTime = null,
            bool isAccessGrant = false, bool isAccessDeny = false, long? BadgeID = null, string extendedID = "", OAContext context = null)
        {
            IDictionary<string, string> propertyNameValueMap = new Dictionary<string, string>();
            IDictionary<string, object> inParameterNameValueMap = new Dictionary<string, object>();

            // This is a lifted comparison on the nullable: null or 0 gives false, so BadgeID is
            // sent as an empty string, while 1234 is sent as "1234". Time is passed as the
            // nullable DateTime itself and may be null.
            inParameterNameValueMap.Add("BadgeID", BadgeID > 0 ? BadgeID.ToString() : string.Empty);
            inParameterNameValueMap.Add("Description", description);
            inParameterNameValueMap.Add("Device", device);
            inParameterNameValueMap.Add("ExtendedID", extendedID);
            inParameterNameValueMap.Add("IsAccessDeny", isAccessDeny);
            inParameterNameValueMap.Add("IsAccessGrant", isAccessGrant);
            inParameterNameValueMap.Add("Source", source);
            inParameterNameValueMap.Add("SubDevice", subdevice);
            inParameterNameValueMap.Add("Time", eventTime);

            ExecuteMethodRequest request = new ExecuteMethodRequest
            {
                method_name = "SendIncomingEvent",
                type_name = LnlClass.GetLnlClass(typeof(Lnl_IncomingEvent)),
                property_value_map = propertyNameValueMap,
                in_parameter_value_map = inParameterNameValueMap
            };

            // Reassigning the parameter affects only this call; the caller's variable is
            // untouched.
            context = context ?? OAContext.OaInstance;
            string result = context.ExecuteMethod(request);
        }

        /// <summary>
        /// Builds the same request as SendIncomingEvent but returns the context's task instead of
        /// waiting for it.
        /// </summary>
        public static Task SendIncomingEventAsync(string source, string device, string subdevice, string description, DateTime? eventTime = null,
            bool isAccessGrant = false, bool isAccessDeny = false, long? BadgeID = null, string extendedID = "", OAContext context = null)
        {
            IDictionary<string, string> propertyNameValueMap = new Dictionary<string, string>();
            IDictionary<string, object> inParameterNameValueMap = new Dictionary<string, object>();

            inParameterNameValueMap.Add("BadgeID", BadgeID > 0 ? BadgeID.ToString() : string.Empty);
            inParameterNameValueMap.Add("Description", description);
            inParameterNameValueMap.Add("Device", device);
            inParameterNameValueMap.Add("ExtendedID", extendedID);
            inParameterNameValueMap.Add("IsAccessDeny", isAccessDeny);
            inParameterNameValueMap.Add("IsAccessGrant", isAccessGrant);
            inParameterNameValueMap.Add("Source", source);
            inParameterNameValueMap.Add("SubDevice", subdevice);
            inParameterNameValueMap.Add("Time", eventTime);

            ExecuteMethodRequest request = new ExecuteMethodRequest
            {
                method_name = "SendIncomingEvent",
                type_name = LnlClass.GetLnlClass(typeof(Lnl_IncomingEvent)),
                property_value_map = propertyNameValueMap,
                in_parameter_value_map = inParameterNameValueMap
            };

            context = context ?? OAContext.OaInstance;
            return context.ExecuteMethodAsync(request);
        }

        /// <summary>
        /// Mutates inEventParams: Description, AdditionalText and Context may be rewritten, and a
        /// caller that reuses the object will see those values.
        /// </summary>
        public static Task SendIncomingEventAsync(IncomingEventParams inEventParams, bool addIfNotFound = false)
        {
            // Events that are neither grants nor denials are only logged at Debug here; they are
            // still sent below.
            if (!inEventParams.IsAccessGrant && !inEventParams.IsAccessDeny)
            {
                log.Debug($"Logical Event detected: Source [{inEventParams.Source}] Device [{inEventParams.Device}] Subdevice [{inEventParams.Subdevice}]");
            }

            // Falls back to AdditionalText when no description was supplied.
            if( string.IsNullOrEmpty(inEventParams.Description) && !string.IsNullOrEmpty(inEventParams.AdditionalText))
            {
                inEventParams.Description = inEventParams.AdditionalText;
            }


            if (!string.IsNullOrEmpty(inEventParams.Description))
            {
                // Moves the second line into AdditionalText, ahead of any existing text, and keeps
                // only the first two segments. For example, "Door held" + NewLine + "Zone 3" with
                // AdditionalText "Rear" gives Description "Door held" and AdditionalText "Zone 3 -
                // Rear".
                if (inEventParams.Description.Contains(Environment.NewLine))
                {
                    // Contains and Split both use Environment.NewLine, so text with a different
                    // line ending is left whole.
                    var description = inEventParams.Description.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    var additionalText = description[1];
                    inEventParams.Description = description[0];

                    if (!string.IsNullOrEmpty(inEventParams.AdditionalText))
                    {
                        inEventParams.AdditionalText = $"{additionalText} - {inEventParams.AdditionalText}";
                    }
                    else
                    {
                        inEventParams.AdditionalText = additionalText;
                    }
                }


                // Rejoins the parts into one two-line description. Continuing the example,
                // Description becomes "Door held", NewLine, "Zone 3 - Rear", while AdditionalText
                // keeps its value.
                if (!string.IsNullOrEmpty(inEventParams.AdditionalText))
                {
                    var description = inEventParams.Description + Environment.NewLine + inEventParams.AdditionalText;
                    inEventParams.Description = description;
                }
            }

            IDictionary<string, string> propertyNameValueMap = new Dictionary<string, string>();
            IDictionary<string, object> inParameterNameValueMap = new Dictionary<string, object>();

            // Uses the same parameter names and badge rule as the other overloads: BadgeID is sent
            // as text only when it is greater than zero, and as an empty string otherwise.
            inParameterNameValueMap.Add("BadgeID", inEventParams.BadgeID > 0 ? inEventParams.BadgeID.ToString() : string.Empty);
            inParameterNameValueMap.Add("Description", inEventParams.Description);
            inParameterNameValueMap.Add("Device", inEventParams.Device);
            inParameterNameValueMap.Add("ExtendedID", inEventParams.ExtendedID);
            inParameterNameValueMap.Add("IsAccessDeny", inEventParams.IsAccessDeny);
            inParameterNameValueMap.Add("IsAccessGrant", inEventParams.IsAccessGrant);
            inParameterNameValueMap.Add("Source", inEventParams.Source);
            inParameterNameValueMap.Add("SubDevice", inEventParams.Subdevice);
            inParameterNameValueMap.Add("Time", inEventParams.EventTime);

            ExecuteMethodRequest request = new ExecuteMethodRequest
            {
                method_name = "SendIncomingEvent",
                type_name = LnlClass.GetLnlClass(typeof(Lnl_IncomingEvent)),
                property_value_map = propertyNameValueMap,
                in_parameter_value_map = inParameterNameValueMap
            };

            // The fallback context is stored back on inEventParams before the call.
            inEventParams.Context = inEventParams.Context ?? OAContext.OaInstance;
            return inEventParams.Context.ExecuteMethodAsync(request);
        }
    }
}
