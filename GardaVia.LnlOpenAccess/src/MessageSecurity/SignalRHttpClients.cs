/*
 * Two SignalR HTTP clients that take the handler built by DefaultHttpClient and replace its server
 * certificate check. One accepts every certificate. The other accepts a certificate that passes
 * the normal check, or one whose only problem is its chain and which chains to one of the root
 * certificates loaded at construction. Only an HttpClientHandler is changed; any other handler
 * comes back as it was.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNet.SignalR.Client.Http;

namespace GardaVia.LnlOpenAccess.MessageSecurity
{
    /// <summary>
    /// SignalR HTTP client that accepts any server certificate (DisableSSLVerification).
    /// </summary>
    public class UntrustedCertSignalRHttpClient : DefaultHttpClient
    {
        protected override HttpMessageHandler CreateHandler()
        {
            var handler = base.CreateHandler();
            if (handler is HttpClientHandler clientHandler)
            {
                // Returns true for every certificate and error, so the connection never fails on
                // the certificate.
                clientHandler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => true;
            }
            return handler;
        }
    }

    /// <summary>
    /// SignalR HTTP client that also trusts server certificates issued under the given root
    /// certificate files; the host name must still match.
    /// </summary>
    public class TrustedRootCertSignalRHttpClient : DefaultHttpClient
    {
        private readonly X509Certificate2[] _trustedRoots;

        public TrustedRootCertSignalRHttpClient(string[] rootCertPaths)
        {
            // Every file is read once, here, so an unreadable file fails construction rather than
            // a later connection.
            _trustedRoots = rootCertPaths.Select(p => X509CertificateLoader.LoadCertificateFromFile(p)).ToArray();
        }

        protected override HttpMessageHandler CreateHandler()
        {
            var handler = base.CreateHandler();
            if (handler is HttpClientHandler clientHandler)
            {
                clientHandler.ServerCertificateCustomValidationCallback = ValidateServerCertificate;
            }
            return handler;
        }

        private bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            // A certificate that passes the normal check is accepted without looking at the given
            // roots.
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            // A missing certificate, a name mismatch or any error other than a chain error is
            // refused, so only the chain decision is replaced.
            if (cert == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            {
                return false;
            }
            using (var customChain = new X509Chain())
            {
                // With CustomRootTrust, only the given roots can end the chain, and the machine's
                // own store is not consulted.
                customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                customChain.ChainPolicy.CustomTrustStore.AddRange(_trustedRoots);
                // Build returns true only when the certificate chains to one of _trustedRoots.
                return customChain.Build(cert);
            }
        }
    }
}
