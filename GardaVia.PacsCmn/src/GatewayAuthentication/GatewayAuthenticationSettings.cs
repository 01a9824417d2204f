/*
 * Immutable connection settings passed to a provider's Configure. Url becomes the HttpClient base
 * address, and ClientId and ClientSecret authenticate every token request. ApigeeProvider sends
 * AppId as MWH-AppID, and KongProvider sends AccessTokenManagerId as a query parameter.
 */
namespace GardaVia.PacsCmn.GatewayAuthentication
{
    public class GatewayAuthenticationSettings
    {
        public string Url { get; private set; }

        public string ClientId { get; private set; }

        public string ClientSecret { get; private set; }

        public string AppId { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string AccessTokenManagerId { get; private set; }

        public GatewayAuthenticationSettings(
            string url, 
            string clientId,
            string clientSecret,
            string appId = null,
            string username = null,
            string password = null,
            string accessTokenManagerId = null)
        {
            Url = url;
            ClientId = clientId;
            ClientSecret = clientSecret;
            AppId = appId;
            Username = username;
            Password = password;
            AccessTokenManagerId = accessTokenManagerId;
        }
    }
}
