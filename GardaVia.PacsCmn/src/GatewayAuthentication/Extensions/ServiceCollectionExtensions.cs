/*
 * Registers ApigeeProvider as the singleton IGatewayAuthenticationProvider, so one cached token is
 * shared across the container; Configure must still be called before use.
 */
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using GardaVia.PacsCmn.GatewayAuthentication.Apigee;
using Microsoft.Extensions.DependencyInjection;

namespace GardaVia.PacsCmn.GatewayAuthentication.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddApiGeeProvider(this IServiceCollection services)
        {
            return services.AddSingleton<IGatewayAuthenticationProvider, ApigeeProvider>();
        }
    }
}
