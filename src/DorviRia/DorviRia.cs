/*
 * Wraps one shared HttpClient for calls to the app's API and for file downloads, adding per-call
 * timeouts, a token-based Authorization header and a single retry after token renewal. The GET,
 * POST and authorized methods all funnel into SendAsync, which builds the request, applies headers
 * and sends it through AppDnsFallback with the shared client; DownloadFileAsync calls
 * AppDnsFallback directly so it can stream the body. The renew-aware methods read
 * LoginWindow.Token, and on 401 or 403 call LoginWindow.RenewSavedTokenAsync and resend once with
 * the token read again. The client's TLS callback hands certificate errors to
 * DorviRiaCertificateValidation, which accepts only certificates with no policy errors and logs
 * details for the configured API host.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Toolkit.Uwp.Notifications;
using MelneVia.Page;

namespace MelneVia.DorviRia
{
    public static class DorviRiaApiClient
    {
        /// <summary>
        /// Created once when the class is first used and reused by every call, so all requests
        /// share one handler and its TLS settings.
        /// </summary>
        private static readonly HttpClient SharedClient = CreateSharedClient();

        private static HttpClient CreateSharedClient()
        {
            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls,
                ServerCertificateCustomValidationCallback =
                    delegate (HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        // Only the request URI, chain and error flags are passed on; the
                        // certificate object itself is not inspected.
                        return DorviRiaCertificateValidation.Validate(request?.RequestUri, chain, sslPolicyErrors);
                    }
            };

            HttpClient client = new HttpClient(handler);
            // HttpClient's own timeout is disabled; each call instead builds its own cancellation
            // from the optional timeout argument, so a request has no time limit unless the caller
            // passes one.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DorviRia/4.2");
            return client;
        }

        public static Task<HttpResponseMessage> GetAsync(string url, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync(HttpMethod.Get, url, null, null, timeout, cancellationToken);
        }

        public static Task<HttpResponseMessage> PostAsync(string url, HttpContent content = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync(HttpMethod.Post, url, content, null, timeout, cancellationToken);
        }

        public static Task<HttpResponseMessage> PostJsonAsync(string url, object payload, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Serialized with Json.NET default settings; a null payload becomes the JSON text
            // null.
            HttpContent content = new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json");
            return PostAsync(url, content, timeout, cancellationToken);
        }

        public static Task<HttpResponseMessage> GetAuthorizedAsync(string url, string token, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAuthorizedAsync(HttpMethod.Get, url, token, null, null, timeout, cancellationToken);
        }

        public static Task<HttpResponseMessage> PostAuthorizedAsync(string url, string token, HttpContent content = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAuthorizedAsync(HttpMethod.Post, url, token, content, null, timeout, cancellationToken);
        }

        public static async Task<HttpResponseMessage> GetWithSavedTokenRenewAsync(
            string url,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default(CancellationToken),
            IDictionary<string, string> headers = null)
        {
            // The first attempt uses whatever token LoginWindow holds now; if that is null or
            // blank, no Authorization header is added.
            HttpResponseMessage response = await SendAuthorizedAsync(
                HttpMethod.Get,
                url,
                LoginWindow.Token,
                null,
                headers,
                timeout,
                cancellationToken).ConfigureAwait(false);

            // Any status other than 401 or 403, including other failures, is returned unchanged
            // for the caller to handle.
            if (!NeedsTokenRenew(response.StatusCode))
            {
                return response;
            }

            response.Dispose();
            if (!await LoginWindow.RenewSavedTokenAsync().ConfigureAwait(false))
            {
                // A synthesized 401 whose request message carries the URL lets callers handle a
                // failed renewal the same way as a rejected call.
                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    RequestMessage = new HttpRequestMessage(HttpMethod.Get, url)
                };
            }

            // LoginWindow.Token is read again here so the resend carries the renewed token; only
            // one retry is made, and its response is returned even if it is also 401 or 403.
            return await SendAuthorizedAsync(
                HttpMethod.Get,
                url,
                LoginWindow.Token,
                null,
                headers,
                timeout,
                cancellationToken).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> SendAuthorizedWithSavedTokenRenewAsync(
            HttpMethod method,
            string url,
            HttpContent content = null,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default(CancellationToken),
            IDictionary<string, string> headers = null)
        {
            // Same flow as GetWithSavedTokenRenewAsync for any method; on retry the same content
            // object is sent a second time, which relies on SendAsync detaching it before the
            // request is disposed.
            HttpResponseMessage response = await SendAuthorizedAsync(
                method,
                url,
                LoginWindow.Token,
                content,
                headers,
                timeout,
                cancellationToken).ConfigureAwait(false);

            if (!NeedsTokenRenew(response.StatusCode))
            {
                return response;
            }

            response.Dispose();
            if (!await LoginWindow.RenewSavedTokenAsync().ConfigureAwait(false))
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    RequestMessage = new HttpRequestMessage(method, url)
                };
            }

            return await SendAuthorizedAsync(
                method,
                url,
                LoginWindow.Token,
                content,
                headers,
                timeout,
                cancellationToken).ConfigureAwait(false);
        }

        public static async Task<byte[]> DownloadBytesAsync(string url, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (HttpResponseMessage response = await GetAsync(url, timeout, cancellationToken).ConfigureAwait(false))
            {
                // Throws HttpRequestException for any non-success status; the using block still
                // disposes the response.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        public static async Task DownloadFileAsync(string url, string destinationPath, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("Download destination path is empty.", nameof(destinationPath));
            }

            // GetDirectoryName gives an empty or null result for a bare file name; in that case
            // the file goes to the current directory and no folder is created.
            string destinationDir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }

            CancellationTokenSource timeoutCts = null;
            CancellationToken effectiveToken = cancellationToken;
            if (timeout.HasValue)
            {
                // The linked source cancels on either the caller's token or the timeout, and it
                // stays alive through the whole copy, so here the timeout bounds both headers and
                // body.
                timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(timeout.Value);
                effectiveToken = timeoutCts.Token;
            }

            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, letting the body stream
                // straight to disk instead of being buffered in memory first.
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                using (HttpResponseMessage response = await AppDnsFallback.SendAsync(
                    SharedClient,
                    request,
                    effectiveToken,
                    HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        await responseStream.CopyToAsync(fileStream, 81920, effectiveToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                timeoutCts?.Dispose();
            }
        }

        private static async Task<HttpResponseMessage> SendAuthorizedAsync(
            HttpMethod method,
            string url,
            string token,
            HttpContent content,
            IDictionary<string, string> headers,
            TimeSpan? timeout,
            CancellationToken cancellationToken)
        {
            // Copying into a case-insensitive dictionary leaves the caller's dictionary untouched
            // and lets the token replace an Authorization entry of any casing, e.g.
            // {"authorization":"Bearer x"} with token "abc" ends as "Token abc".
            Dictionary<string, string> requestHeaders = headers == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(token))
            {
                // When the token is blank, any Authorization header supplied by the caller is kept
                // as given.
                requestHeaders["Authorization"] = "Token " + token;
            }

            return await SendAsync(method, url, content, requestHeaders, timeout, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string url,
            HttpContent content,
            IDictionary<string, string> headers,
            TimeSpan? timeout,
            CancellationToken cancellationToken)
        {
            // Same timeout linking as in DownloadFileAsync, but this source is disposed as soon as
            // the send returns, so the timeout covers only the send itself.
            CancellationTokenSource timeoutCts = null;
            CancellationToken effectiveToken = cancellationToken;
            if (timeout.HasValue)
            {
                timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(timeout.Value);
                effectiveToken = timeoutCts.Token;
            }

            try
            {
                using (var request = new HttpRequestMessage(method, url) { Content = content })
                {
                    ApplyHeaders(request, headers);
                    HttpResponseMessage response = await AppDnsFallback.SendAsync(SharedClient, request, effectiveToken).ConfigureAwait(false);
                    // The caller's content is detached so disposing the request leaves it usable
                    // for the resend after a token renewal.
                    request.Content = null;
                    return response;
                }
            }
            finally
            {
                timeoutCts?.Dispose();
            }
        }

        private static void ApplyHeaders(HttpRequestMessage request, IDictionary<string, string> headers)
        {
            if (headers == null)
            {
                return;
            }

            foreach (KeyValuePair<string, string> header in headers)
            {
                // Blank names or values are skipped rather than sent as empty headers.
                if (string.IsNullOrWhiteSpace(header.Key) || string.IsNullOrWhiteSpace(header.Value))
                {
                    continue;
                }

                if (header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is split at its first space into scheme and parameter: "Token abc"
                    // becomes scheme "Token" with parameter "abc", while a value with no space is
                    // added raw.
                    string value = header.Value.Trim();
                    int spaceIndex = value.IndexOf(' ');
                    if (spaceIndex > 0)
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            value.Substring(0, spaceIndex),
                            value.Substring(spaceIndex + 1));
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, value);
                    }
                    continue;
                }

                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Both 401 and 403 trigger a renewal attempt by the renew-aware methods.
        /// </summary>
        private static bool NeedsTokenRenew(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden;
        }
    }

    internal static class DorviRiaCertificateValidation
    {
        /// <summary>
        /// The host is taken once from Config.NodeBaseUrl when the class is first used; a malformed
        /// URL there makes type initialization throw.
        /// </summary>
        private static readonly string TrustedApiHost = new Uri(Config.NodeBaseUrl).Host;

        public static bool Validate(Uri requestUri, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // This is the only path that returns true: a certificate with no policy errors.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // Details are logged only for the configured API host; errors for other hosts are
            // rejected without a log entry.
            if (requestUri != null && requestUri.Host.Equals(TrustedApiHost, StringComparison.OrdinalIgnoreCase))
            {
                string chainStatus = chain?.ChainStatus == null
                    ? "unavailable"
                    : string.Join(", ", chain.ChainStatus.Select(status => status.Status.ToString()));
                App.LogWarning(string.Format("TLS certificate validation issue for {0}: policy={1}; chain={2}",
                    TrustedApiHost,
                    sslPolicyErrors,
                    chainStatus));
            }

            // Anything other than an HTTPS request to the API host whose only error is a chain
            // error, with a non-empty status list, is rejected here.
            if (requestUri == null ||
                !requestUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !requestUri.Host.Equals(TrustedApiHost, StringComparison.OrdinalIgnoreCase) ||
                sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors ||
                chain == null ||
                chain.ChainStatus == null ||
                chain.ChainStatus.Length == 0)
            {
                return false;
            }

            // Separates expiry or not-yet-valid errors from every other chain flag, e.g. statuses
            // [NotTimeValid] give true and false, while [NotTimeValid, UntrustedRoot] also set the
            // second flag.
            bool hasValidityDateError = chain.ChainStatus.Any(status =>
                (status.Status & X509ChainStatusFlags.NotTimeValid) != 0);
            bool hasOtherChainError = chain.ChainStatus.Any(status =>
                (status.Status & ~X509ChainStatusFlags.NotTimeValid) != 0);

            if (!hasValidityDateError || hasOtherChainError)
            {
                return false;
            }

            // Even a date-only error is rejected; the extra warning names a wrong system clock as
            // the likely cause.
            App.LogWarning("Rejected " + TrustedApiHost + " certificate with a certificate validity-date error; system clock may be incorrect");
            return false;
        }
    }
}
