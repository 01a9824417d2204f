/*
 * Awaits the gateway authentication provider's headers, then folds them onto a Flurl request in
 * order, each WithHeader call building on the previous result, and returns the last request.
 */
using System.Linq;
using System.Threading.Tasks;
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using Flurl.Http;

namespace GardaVia.LnlOpenAccess.Extensions
{
    using System;

    public static class FlurlRequestExtensions
    {
        public static async Task<FlurlRequest> WithAuthenticationHeaders(this FlurlRequest request, IGatewayAuthenticationProvider provider)
        {
            var headers = await provider.GetHeadersAsync();
            return headers.Aggregate(request,(current, header) =>
                current.WithHeader(header.Key, header.Value)
            );
        }
    }
}
