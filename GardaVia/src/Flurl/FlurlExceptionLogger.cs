/*
 * Logs a Flurl HTTP failure and then the response body as a second entry, preferring a JSON parse
 * error's message; if reading the body throws, logs that read error with the original message and
 * without the prefix.
 */
using Flurl.Http;
using log4net;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace GardaVia.FlurlCommon
{
	public static class FlurlExceptionLogger
	{
		public static async Task LogException(FlurlHttpException ex, string prefix, ILogger log)
		{
			var msg = ex.Message;

			try
			{
				var response = await ex.GetResponseStringAsync();

				if (ex.InnerException is JsonException)
				{
					msg = ex.InnerException.Message;
				}

				log.LogError(ex, "Http Error: [{prefix}] {msg}", prefix, msg);
				log.LogError("Response: {response}", response);
			}
			catch (Exception readEx)
			{
				log.LogError(readEx, "Http Error {msg}", msg);
			}
		}
	}
}
