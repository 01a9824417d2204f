/*
 * Names the kinds of API operation that can be reported as failed, from connecting through
 * querying.
 */
namespace GardaVia.PacsCmn
{
using GardaVia.PacsCmn.LinqProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

	/// <summary>
	/// Values run 0 through 5 in declaration order.
	/// </summary>
	public enum ApiFailedAction { ApiConnection, EventRegistration, EventPublication, EventNotification, Query, ApiMonitorCCure }

}
