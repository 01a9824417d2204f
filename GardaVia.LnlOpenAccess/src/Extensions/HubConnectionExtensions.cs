/*
 * Awaits the gateway authentication provider's headers, copies each onto a SignalR hub
 * connection's header dictionary, and returns that same connection so calls can chain.
 */
using System.Threading.Tasks;
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using Microsoft.AspNet.SignalR.Client;

namespace GardaVia.LnlOpenAccess.Extensions
{
    public static class HubConnectionExtensions
    {
        public static async Task<HubConnection> WithAuthenticationHeaders(this HubConnection connection, IGatewayAuthenticationProvider authProvider)
        {
            var headers = await authProvider.GetHeadersAsync();
            foreach (var header in headers)
            {
                // Indexer assignment replaces any existing value for the key rather than throwing
                // on a duplicate.
                connection.Headers[header.Key] = header.Value;
            }

            return connection;
        }
            
    }
}
