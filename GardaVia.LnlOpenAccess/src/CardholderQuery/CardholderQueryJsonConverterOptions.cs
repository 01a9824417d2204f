using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace GardaVia.LnlOpenAccess.CardholderQuery
{
    public class CardholderQueryJsonConverterOptions
    {
        /// <summary>
        /// False writes dropdowns as their numeric ID, and true writes them as their name.
        /// </summary>
        public bool SerializeDropdownNames { get; set; }
        /// <summary>
        /// When true, properties marked ReadOnlyField are written as well; otherwise they are left out.
        /// </summary>
        public bool SerializeReadOnlyFields { get; set; }
    }
}
