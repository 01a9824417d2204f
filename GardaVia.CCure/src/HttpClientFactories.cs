using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Flurl.Http.Configuration;

namespace GardaVia.CCure
{
    /// <summary>
    /// Accepts any server certificate. Only for the DisableSSLVerification switch.
    /// </summary>
    internal class UntrustedCertHttpClientFactory : DefaultHttpClientFactory
    {
        public override HttpMessageHandler CreateMessageHandler()
        {
            var handler = (HttpClientHandler)base.CreateMessageHandler();
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            return handler;
        }
    }

    /// <summary>
    /// Accepts a server certificate whose chain ends at the root certificate in the given file,
    /// besides those the system trusts. A name mismatch is still refused.
    /// </summary>
    internal class TrustedRootCertClientFactory : DefaultHttpClientFactory
    {
        private readonly X509Certificate2 _rootCert;

        public TrustedRootCertClientFactory(string certFullPath)
        {
            _rootCert = new X509Certificate2(certFullPath);
        }

        public override HttpMessageHandler CreateMessageHandler()
        {
            var handler = (HttpClientHandler)base.CreateMessageHandler();
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None)
                    return true;
                if (errors != SslPolicyErrors.RemoteCertificateChainErrors || cert == null)
                    return false;

                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(_rootCert);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(cert);
            };
            return handler;
        }
    }
}
