/*
 * Represents a controllable output point and turns each command into a remote method call. Every
 * command builds the same ExecuteMethodRequest from four parts: a property map of this object, an
 * empty input-parameter map, the remote class name taken from the runtime type, and a method name.
 * It then hands the request to the shared OAContext.OaInstance, either synchronously or as a Task.
 * Activate, Deactivate and Pulse, in both forms, check the runtime type first. GetHardwareStatus
 * has no such check, and it also parses the JSON reply and records it in CurrentStatus.
 */
using System;
using System.Collections.Generic;

using GardaVia.Attributes;
using GardaVia.PacsCmn.Attributes;
using GardaVia.PacsCmn.Interfaces;
using GardaVia.LnlOpenAccess.Attributes;
using Newtonsoft.Json;

using log4net;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Output")]
    public class Lnl_Output : OpenAccessBaseObject, IOutput
    {
        public string HostName { get; set; }

        [OaKeyField]
        public string Name { get; set; }

        [OaKeyField]
        public int PanelID { get; set; }

        public OutputStatus CurrentStatus { get; set; }

        /// <summary>
        /// Exposes the integer PanelID as a string for IOutput. Reading 12 gives "12", and writing
        /// "12" stores 12. Convert.ToInt32 turns null into 0 and throws FormatException on
        /// non-numeric text such as "A1".
        /// </summary>
        string IOutput.PanelId
        {
            get { return PanelID.ToString(); }
            set { PanelID = Convert.ToInt32(value); }
        }

        public string DeviceID { get; set; }

        #region Constructors

        public Lnl_Output()
        {
        }
        #endregion

        #region Commands
        public void Activate()
        {
            // The comparison is on the exact runtime type. A plain Lnl_Output or any other
            // subclass, including a class derived from one of the three listed, throws before any
            // request is built.
            if (this.GetType() != typeof(Lnl_ReaderOutput1) && this.GetType() != typeof(Lnl_ReaderOutput2) && this.GetType() != typeof(Lnl_AlarmOutput))
                throw new NotSupportedException("This method can only be called on ReaderOutput1, ReaderOutput2, and AlarmOutput objects.");

            // The generic argument is fixed to Lnl_Output even for subclasses. type_name below
            // uses GetType(), so the remote class name follows the actual subclass.
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            // These commands take no input parameters, so an empty map is sent.
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "Activate",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public System.Threading.Tasks.Task AcitvateAsync()
        {
            // The type check runs before any task exists, so an unsupported type throws directly
            // to the caller instead of producing a faulted task.
            if (this.GetType() != typeof(Lnl_ReaderOutput1) && this.GetType() != typeof(Lnl_ReaderOutput2) && this.GetType() != typeof(Lnl_AlarmOutput))
                throw new NotSupportedException("This method can only be called on ReaderOutput1, ReaderOutput2, and AlarmOutput objects.");

            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "Activate",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            // The task from ExecuteMethodAsync is returned without awaiting, so a failure of the
            // remote call surfaces when the caller awaits it.
            return OAContext.OaInstance.ExecuteMethodAsync(req);
        }

        public void Deactivate()
        {
            // Follows the same exact-type rule as Activate; only method_name differs.
            if (this.GetType() != typeof(Lnl_ReaderOutput1) && this.GetType() != typeof(Lnl_ReaderOutput2) && this.GetType() != typeof(Lnl_AlarmOutput))
                throw new NotSupportedException("This method can only be called on ReaderOutput1, ReaderOutput2, and AlarmOutput objects.");

            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "Deactivate",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);

        }

        public System.Threading.Tasks.Task DeactivateAsync()
        {
            if (this.GetType() != typeof(Lnl_ReaderOutput1) && this.GetType() != typeof(Lnl_ReaderOutput2) && this.GetType() != typeof(Lnl_AlarmOutput))
                throw new NotSupportedException("This method can only be called on ReaderOutput1, ReaderOutput2, and AlarmOutput objects.");

            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "Deactivate",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            return OAContext.OaInstance.ExecuteMethodAsync(req);
        }

        /// <summary>
        /// Pulse is virtual, so a subclass may replace it; the type check here applies only when
        /// this base implementation runs.
        /// </summary>
        public virtual void Pulse()
        {
            if (this.GetType() != typeof(Lnl_ReaderOutput1) && this.GetType() != typeof(Lnl_ReaderOutput2) && this.GetType() != typeof(Lnl_AlarmOutput))
                throw new NotSupportedException("This method can only be called on ReaderOutput1, ReaderOutput2, and AlarmOutput objects.");

            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "Pulse",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public System.Threading.Tasks.Task PulseAsync()
        {
            if (this.GetType() != typeof(Lnl_ReaderOutput1) && this.GetType() != typeof(Lnl_ReaderOutput2) && this.GetType() != typeof(Lnl_AlarmOutput))
                throw new NotSupportedException("This method can only be called on ReaderOutput1, ReaderOutput2, and AlarmOutput objects.");

            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "Pulse",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            return OAContext.OaInstance.ExecuteMethodAsync(req);
        }

        /// <summary>
        /// Unlike the other commands, this method is virtual and has no type check. It sends
        /// GetHardwareStatus, reads out_parameter_value_map.Status from the JSON reply, stores it
        /// with a timestamp in CurrentStatus and returns the same value.
        /// </summary>
        public virtual OutputHardwareStatus GetHardwareStatus()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Output>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "GetHardwareStatus",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);

            dynamic deresult = JsonConvert.DeserializeObject(result);
            // The dynamic value is converted to OutputHardwareStatus at run time. A reply without
            // this path, or with an unconvertible Status, throws here, and CurrentStatus keeps its
            // old value.
            OutputHardwareStatus statint = deresult.out_parameter_value_map.Status;

            // DateTime.Now records local time, not UTC.
            CurrentStatus = new OutputStatus()
            {
                LastUpdated = DateTime.Now,
                Status = statint
            };
            return statint;
        }
        #endregion

        #region Private Methods
        public List<KeyValuePair<string, string>> GetKeyFieldValues()
        {
            throw new NotImplementedException();
        }
        #endregion
    }

}
