using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Body of POST execute_method: the method to run on an instance of type_name, the instance's
    /// key fields and the method's in-parameters.
    /// </summary>
    public class ExecuteMethodRequest
    {
        public string method_name { get; set; }
        public string type_name { get; set; }
        public IDictionary<string, string> property_value_map { get; set; }
        public IDictionary<string, object> in_parameter_value_map { get; set; }
    }
}
