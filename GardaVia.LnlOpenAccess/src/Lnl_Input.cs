/*
 * Represents an input addressed by its key fields and sends remote calls for it. Each call builds
 * an ExecuteMethodRequest from the object's property map and passes it to OAContext.OaInstance.
 * Mask and UnMask accept only three exact types. GetHardwareStatus also caches its reply in
 * CurrentStatus.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Input")]
    public class Lnl_Input : OpenAccessBaseObject
    {
        public string HostName { get; set; }

        public string Name { get; set; }

        [OaKeyField]
        public int PanelID { get; set; }

        #region "Unserialized Properties"

        /// <summary>
        /// Stays null until GetHardwareStatus succeeds, and each later successful call replaces it
        /// with a new snapshot.
        /// </summary>
        public InputStatus CurrentStatus { get; set; }


        #endregion

        public void Mask()
        {
            // The check compares exact runtime types, so a class derived from any of the three
            // listed types is also rejected before any request is sent.
            if (this.GetType() != typeof(Lnl_AlarmInput) && this.GetType() != typeof(Lnl_ReaderInput1) && this.GetType() != typeof(Lnl_ReaderInput2))
            {
                throw new NotSupportedException("This method can only be called on ReaderInput1, ReaderInput2, and AlarmInput objects.");
            }

            // The property map built from this object identifies the target; the parameter map
            // stays empty because no arguments are passed.
            Dictionary<string, string> property_map = OaKeyFieldMapper.CreatePropertyMap<Lnl_Input>(this);
            Dictionary<string, object> in_parameter_value_map = new Dictionary<string, object>();

            ExecuteMethodRequest exMth = new ExecuteMethodRequest
            {
                method_name = "Mask",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = property_map,
                in_parameter_value_map = in_parameter_value_map
            };
            string res = OAContext.OaInstance.ExecuteMethod(exMth);
        }

        public void UnMask()
        {
            if (this.GetType() != typeof(Lnl_AlarmInput) && this.GetType() != typeof(Lnl_ReaderInput1) && this.GetType() != typeof(Lnl_ReaderInput2))
            {
                throw new NotSupportedException("This method can only be called on ReaderInput1, ReaderInput2, and AlarmInput objects.");
            }

            // Builds the same request as Mask, except that the method name sent is "Unmask".
            Dictionary<string, string> property_map = OaKeyFieldMapper.CreatePropertyMap<Lnl_Input>(this);
            Dictionary<string, object> in_parameter_value_map = new Dictionary<string, object>();

            ExecuteMethodRequest exMth = new ExecuteMethodRequest
            {
                method_name = "Unmask",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = property_map,
                in_parameter_value_map = in_parameter_value_map
            };
            string res = OAContext.OaInstance.ExecuteMethod(exMth);
        }

        /// <summary>
        /// Unlike Mask and UnMask, this runs for any Lnl_Input type, and the remote class name
        /// comes from the runtime type.
        /// </summary>
        public InputHardwareStatus GetHardwareStatus()
        {
            Dictionary<string, string> property_map = OaKeyFieldMapper.CreatePropertyMap<Lnl_Input>(this);
            var in_parameter_value_map = new Dictionary<string, object>();

            ExecuteMethodRequest exMth = new ExecuteMethodRequest
            {
                method_name = "GetHardwareStatus",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = property_map,
                in_parameter_value_map = in_parameter_value_map
            };
            string hwStatusJson = OAContext.OaInstance.ExecuteMethod(exMth);
            // The reply is parsed without a fixed type, so the status is read dynamically from
            // out_parameter_value_map.Status and then cast.
            dynamic tempObj = Newtonsoft.Json.JsonConvert.DeserializeObject(hwStatusJson);

            var hwStatus = (InputHardwareStatus)tempObj.out_parameter_value_map.Status;
            // This runs only after the parse and the cast succeed, so a failure leaves the earlier
            // snapshot in place; LastUpdated is the local clock time.
            this.CurrentStatus = new InputStatus
            {
                LastUpdated = DateTime.Now,
                Status = hwStatus
            };

            return hwStatus;
        }
    }
}
