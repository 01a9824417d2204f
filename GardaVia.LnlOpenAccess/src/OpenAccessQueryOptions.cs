/*
 * Holds the filter, ordering and paging settings for an Open Access query, with page size capped
 * by its setter; ToString joins the settings that are set into a query string.
 */
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
	public class OpenAccessQueryOptions : IQueryOptions
	{
		public string FilterString { get; set; }

		public int PageNumber { get; set; }

		private int _pageSize = 100;
		public int PageSize
		{ 
			get { return _pageSize; }
			set {
				// Values above OAContext.MAX_PAGE_SIZE are stored as that maximum; zero and
				// negative values are kept unchanged.
				if (value > OAContext.MAX_PAGE_SIZE)
					_pageSize = OAContext.MAX_PAGE_SIZE;
				else
					_pageSize = value;
				}
		}

		public string OrderByString { get; set; }

		public bool AllowNullReturn { get; set; }

		public bool ReturnSingle { get; set; }

		public int StartPage { get; set; } = 1;
		public int? EndPage { get; set; }

		public OpenAccessQueryOptions()
		{
			PageNumber = 1;
			PageSize = 100;  //currently don't want this to be more than 100
		}
		public override string ToString()
		{
			var rtn = string.Empty;

			if (!string.IsNullOrWhiteSpace(FilterString)) rtn += "filter=" + FilterString;
			// With a blank FilterString, the result begins with "&order_by=".
			if (!string.IsNullOrWhiteSpace(OrderByString)) rtn += "&order_by=" + OrderByString;
			// A zero PageNumber or PageSize leaves that parameter out.
			if (PageNumber != 0) rtn += $"&page_number={PageNumber}";
			if (PageSize != 0) rtn += $"&page_size={PageSize}";

			return rtn;
		}
	}
}
