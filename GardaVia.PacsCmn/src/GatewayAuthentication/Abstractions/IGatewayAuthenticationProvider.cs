namespace GardaVia.PacsCmn.GatewayAuthentication.Abstractions
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// This class provides an abstraction for gateway authentication
    /// </summary>
    public interface IGatewayAuthenticationProvider
    {
        /// <summary>
        /// Called before authenticating so the provider has its settings.
        /// </summary>
        void Configure(GatewayAuthenticationSettings settings);

        /// <summary>
        /// This method is used for authenticating agains the gateway
        /// </summary>
        /// <returns></returns>
        Task AuthenticateAsync();

        /// <summary>
        /// This method is used for getting the headers that are to be included again requests to the gateway
        /// </summary>
        /// <returns></returns>
        Task<IDictionary<string, string>> GetHeadersAsync();
        /// <summary>
        /// Reports a failed gateway call with its URL, verb, status and message.
        /// </summary>
        void RaiseGatewayException(string url, string httpVerb, string status, string message);
    }
}
