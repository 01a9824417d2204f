/*
 * Holds relative path segments for the OpenAccess REST endpoints, plus a helper that wraps any of
 * them in a Flurl Url for further building. The fields are plain strings, so callers join them
 * with a base address or ids themselves.
 */
using Flurl;
namespace GardaVia.LnlOpenAccess
{
	public static class OAUriConstants
	{
		/// <summary>
		/// Builds a new Flurl Url from the given segment each time it is called; nothing is cached.
		/// </summary>
		public static Url GetFlurlUrl(string OaUriConstant)
		{
			return new Url(OaUriConstant);
		}

		public static string AUTHENTICATE = "authentication";
		public static string DIRECTORIES = "directories";
		public static string TYPES = "types";
		public static string TYPE = "type";
		public static string INSTANCES = "instances";
		public static string CARDHOLDERS = "cardholders";
		public static string PUTACCESSLEVELS = "access_level";
		/// <summary>
		/// Ends in a query-string key with no "=value", so the value has to be appended after it.
		/// </summary>
		public static string COUNT = "count?type_name";
		public static string MMOBJ = "multimedia_object_data";
		public static string EXECMETHOD = "execute_method";
		/// <summary>
		/// Same string as EVENTSUBSCRIPTIONS.
		/// </summary>
		public static string EVENTS = "event_subscriptions";
		public static string EVENTBRIDGE = "eventbridge";
		public static string EVENTSUBSCRIPTIONS = "event_subscriptions";
		/// <summary>
		/// One subscription; {0} is its id.
		/// </summary>
		public static string EVENTS_FORMAT = "event_subscriptions/{0}";
		public static string LOGGEDEVENTS = "logged_events";
		public static string LOGGEDEVENTSQUEUE = "queue/@@queue?version=1.0&queue=true";
		public static string PRINTREQUEST = "print_request";
		public static string VERSION = "version";

		public static string PASSWORDPOLICY = "settings/password_policy";
        public static string PARTNERVALUES = "partner_values";
		public static string LICENSEDATA = "licensedata";
        public static string KEEPALIVE = "keepalive";
	}
}
