using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using WebSockets.Utils;

namespace TokenSigning.Common
{
    /// <summary>
    /// Centralised ZenraTro host allow-list enforcement for EVERY outbound HTTP
    /// call and the package download. A hard stop, not a UI hint: a non-ZenraTro host
    /// is never contacted. Redirects are NOT auto-followed, so a 3xx is an error,
    /// never a silent redirect to another host.
    /// </summary>
    public sealed class ZenraTroHostGuard : DelegatingHandler
    {
        private static readonly ILog _LOG = LogManager.GetLogger(typeof(ZenraTroHostGuard));

        private ZenraTroHostGuard(HttpMessageHandler inner) : base(inner) { }

        /// <summary>HttpClient whose requests are restricted to the ZenraTro allow-list.</summary>
        public static HttpClient Create(TimeSpan timeout, CookieContainer cookies = null)
        {
            // With auto-redirect off, a 3xx reaches SendAsync, where the host is checked, instead
            // of going to another host unseen.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            if (cookies != null)
            {
                handler.UseCookies = true;
                handler.CookieContainer = cookies;
            }
            else
            {
                // Without a container, cookies are neither sent nor stored, so separate clients
                // share no session state.
                handler.UseCookies = false;
            }
            return new HttpClient(new ZenraTroHostGuard(handler)) { Timeout = timeout };
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string url = request.RequestUri == null ? "" : request.RequestUri.AbsoluteUri;
            // The logged form leaves out the query string and fragment so that tokens in the URL
            // do not reach the log.
            string safe = request.RequestUri == null
                ? ""
                : request.RequestUri.GetLeftPart(UriPartial.Path);

            // A null RequestUri becomes an empty URL here, and the allow-list check is expected to
            // reject it.
            if (!OriginPolicy.IsAllowedOutboundUrl(url))
            {
                _LOG.Error("Blocked outbound request to non-ZenraTro host: " + safe);
                throw new InvalidOperationException("Blocked: '" +
                    (request.RequestUri == null ? "?" : request.RequestUri.Host) +
                    "' is not a ZenraTro host.");
            }

            // t.Result throws again the exception of a failed or cancelled inner send, which is
            // then wrapped in an AggregateException.
            return base.SendAsync(request, cancellationToken).ContinueWith(t =>
            {
                HttpResponseMessage resp = t.Result;
                int code = (int)resp.StatusCode;
                // A 3xx with no Location header is passed back to the caller as an ordinary
                // response.
                if (code >= 300 && code < 400 && resp.Headers.Location != null)
                {
                    Uri loc = resp.Headers.Location.IsAbsoluteUri
                        ? resp.Headers.Location
                        : new Uri(request.RequestUri, resp.Headers.Location);
                    _LOG.Warn("Redirect not followed (" + code + ") from " + safe +
                              " to " + loc.Host);
                    throw new InvalidOperationException("The server redirected to '" + loc.Host +
                        "'; redirects are not followed by the ZenraTro Utility.");
                }
                return resp;
            }, cancellationToken);
        }
    }
}
