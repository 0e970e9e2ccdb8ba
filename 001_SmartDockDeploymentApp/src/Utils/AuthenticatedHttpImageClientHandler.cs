using System;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Every request carries the API key header and a bearer token fetched per request. A server
    /// certificate is accepted only when the platform check reports no policy errors. Gzip and
    /// deflate responses are decoded.
    /// </summary>
    public class AuthenticatedHttpImageClientHandler : HttpClientHandler
    {
        private readonly Func<Task<string>> _getToken;

        public AuthenticatedHttpImageClientHandler(Func<Task<string>> getToken)
        {
            _getToken = getToken;
            ClientCertificateOptions = ClientCertificateOption.Manual;
            ServerCertificateCustomValidationCallback =
                  (httpRequestMessage, cert, certChain, policyErrors) =>
                  policyErrors == SslPolicyErrors.None;
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Add("X-API-KEY", "<API_KEY>");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _getToken());
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
