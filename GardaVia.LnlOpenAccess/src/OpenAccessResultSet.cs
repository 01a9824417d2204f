/*
 * Holds one page of results of type T: its page number and size, page and item totals, the count
 * and items in item_list, and type_name.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    public class OpenAccessResultSet<T> where T : class
    {
        public int page_number { get; set; }
        public int page_size { get; set; }
        public int total_pages { get; set; }
        public int total_items { get; set; }
        public int count { get; set; }
        public List<T> item_list { get; set; }
        public string type_name { get; set; }
    }
}
