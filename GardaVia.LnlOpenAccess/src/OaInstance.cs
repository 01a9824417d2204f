/*
 * Models a user-defined object response: its fields in property_value_map, plus its type_name.
 */
using System.Runtime.Serialization;

namespace GardaVia.LnlOpenAccess
{
    [DataContract]
    public class OaInstance<T> where T : class
    {
        [DataMember]
        public T property_value_map { get; set; }
        [DataMember]
        public string type_name { get; set; }
    }
}
