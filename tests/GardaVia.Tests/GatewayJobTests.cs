/*
 * Takes a gateway token from the KongProvider and the ApigeeProvider endpoints under
 * _standIn.BaseUrl and checks the headers each provider returns. It then connects an OAContext
 * through that provider and looks for the server's log line that echoes those headers. Each test
 * also covers the failure side: a wrong secret raises AuthenticationException with the server's
 * message, and RaiseGatewayException builds the GatewayException text. KongProvider is built by
 * hand, while ApigeeProvider is resolved from a ServiceCollection.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using GardaVia.LnlOpenAccess;
using GardaVia.PacsCmn.GatewayAuthentication;
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using GardaVia.PacsCmn.GatewayAuthentication.Apigee;
using GardaVia.PacsCmn.GatewayAuthentication.Exceptions;
using GardaVia.PacsCmn.GatewayAuthentication.Extensions;
using GardaVia.PacsCmn.GatewayAuthentication.Kong;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GardaVia.Tests
{
    /// <summary>
    /// G1 and G2: gateway tokens from the stand-in's Kong and Apigee endpoints, then an OAContext given the provider,
    /// whose headers reach the OpenAccess stand-in (it logs them).
    /// </summary>
    [Collection("StandIn")]
    public class GatewayJobTests
    {
        private readonly StandInFixture _standIn;

        public GatewayJobTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// GetVersion is the call whose server log line the tests check. ConnectAsync must come
        /// first, and the context is disconnected afterwards.
        /// </summary>
        private async Task ConnectThrough(IGatewayAuthenticationProvider provider)
        {
            var context = new OAContext(OpenAccessJobTests.Config(_standIn), provider);
            await context.ConnectAsync();
            await context.GetVersion();
            context.Disconnect();
        }

        [Fact]
        public async Task G1_Kong_token_exchange_headers_reach_OpenAccess()
        {
            var kong = new KongProvider(NullLogger<KongProvider>.Instance);
            // accessTokenManagerId is optional; the issue log line below shows that it was passed
            // to the token endpoint.
            kong.Configure(new GatewayAuthenticationSettings(_standIn.BaseUrl + "kong/", "gardavia-client", "gardavia-secret", accessTokenManagerId: "atm-1"));
            var headers = await kong.GetHeadersAsync();

            // The "Bearer " prefix is cut off and the token is only read, not validated, to check
            // its single audience.
            var token = new JwtSecurityTokenHandler().ReadJwtToken(headers["Authorization"].Substring("Bearer ".Length));
            Assert.Equal("openaccess", token.Audiences.Single());
            // A second GetHeadersAsync call must return the same Authorization value.
            Assert.Equal(headers["Authorization"], (await kong.GetHeadersAsync())["Authorization"]);
            Assert.Contains("Kong token issued (client credentials) to gardavia-client, access_token_manager_id=atm-1", _standIn.Log.Lines);

            await ConnectThrough(kong);
            Assert.Contains("OA version: gateway Authorization Bearer (kong token, aud=openaccess)", _standIn.Log.Lines);

            var wrong = new KongProvider(NullLogger<KongProvider>.Instance);
            wrong.Configure(new GatewayAuthenticationSettings(_standIn.BaseUrl + "kong/", "gardavia-client", "not-the-secret"));
            Assert.Equal("Client authentication failed", (await Assert.ThrowsAsync<AuthenticationException>(() => wrong.GetHeadersAsync())).Message);
            // RaiseGatewayException always throws, and the message ends with the status and the
            // response body.
            Assert.EndsWith("Response: 502 - <html>Bad gateway</html>", Assert.Throws<GatewayException>(() => kong.RaiseGatewayException("u", "GET", "502", "<html>Bad gateway</html>")).Message);
        }

        [Fact]
        public async Task G2_Apigee_provider_from_services_headers_reach_OpenAccess()
        {
            // AddApiGeeProvider registers ApigeeProvider under IGatewayAuthenticationProvider, and
            // the Assert.Same below shows that each resolve returns one shared instance.
            var services = new ServiceCollection().AddLogging().AddApiGeeProvider().BuildServiceProvider();
            var apigee = services.GetRequiredService<IGatewayAuthenticationProvider>();
            Assert.IsType<ApigeeProvider>(apigee);
            Assert.Same(apigee, services.GetRequiredService<IGatewayAuthenticationProvider>());

            apigee.Configure(new GatewayAuthenticationSettings(_standIn.BaseUrl + "apigee/", "gardavia-client", "gardavia-secret", appId: "APP-42"));
            var headers = await apigee.GetHeadersAsync();
            // The appId setting is sent as the MWH-AppID header next to the bearer token.
            Assert.Equal("APP-42", headers["MWH-AppID"]);
            Assert.StartsWith("Bearer ", headers["Authorization"]);

            await ConnectThrough(apigee);
            Assert.Contains(_standIn.Log.Lines, l => l.StartsWith("OA version: gateway Authorization Bearer (apigee token, aud=openaccess)") && l.Contains("MWH-AppID=APP-42"));

            var wrong = new ApigeeProvider(NullLogger<ApigeeProvider>.Instance);
            wrong.Configure(new GatewayAuthenticationSettings(_standIn.BaseUrl + "apigee/", "gardavia-client", "not-the-secret"));
            Assert.Equal("Invalid client credentials", (await Assert.ThrowsAsync<AuthenticationException>(() => wrong.GetHeadersAsync())).Message);
            // An empty body still produces the "Response: status - " ending, with nothing after
            // the dash.
            Assert.EndsWith("Response: 500 - ", Assert.Throws<GatewayException>(() => apigee.RaiseGatewayException("u", "POST", "500", "")).Message);
        }
    }
}
