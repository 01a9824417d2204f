/*
 * Holds every setting a cardholder query sends: auto-load flags, list searches, translated filter
 * strings, API version and thread count. CardholderQueryEx fills one instance through its builder
 * methods and hands it to the provider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Threading;

namespace GardaVia.LnlOpenAccess.CardholderQuery {
    public class CardholderQueryOptions {
        // SCP Flags
        public bool auto_load_badge { get; set; }
        public bool auto_load_multimedia_object { get; set; }
        public bool auto_load_access_level { get; set; }
        public bool auto_load_reader { get; set; }
        public bool auto_load_timezone { get; set; }
        public bool auto_load_timezone_interval { get; set; }
        public List<int> access_level_list { get; set; }
        public ListSearchType? access_level_search_type { get; set; }
        /// <summary>
        /// Nullable, so an unset check is distinct from false.
        /// </summary>
        public bool? has_badges { get; set; }
        public bool? has_photo { get; set; }
        public bool? has_signature { get; set; }
        public List<string> reader_name_list { get; set; }
        public ListSearchType? reader_name_list_search_type { get; set; }
        public List<string> timezone_name_list { get; set; }
        public ListSearchType? timezone_name_list_search_type { get; set; }

        // Filters
        public string cardholder_filter { get; set; }
        public string badge_filter { get; set; }
        public string access_level_filter { get; set; }
        public string reader_filter { get; set; }

        // SCPs for version 1.3
        public string version { get; set; } = "1.2";
        /// <summary>
        /// Set only by the badge-filter builder methods, together with version 1.3.
        /// </summary>
        public bool sum_badge_filter { get; set; }

        // Thread options
        public int MaxConcurrency { get; set; } = 4;

        // ToString override
        public override string ToString() {
            // Indented JSON of all settings, which shows what a query will send.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
