/*
 * Sends HTTP requests with retries and a DNS fallback for hosts the system resolver cannot answer.
 * Each request is captured once as a snapshot, then rebuilt for up to four attempts, with waits
 * after transient status codes or network exceptions. On each attempt, an http or https host that
 * is not an IP literal is first looked up with the system resolver. If that gives no IPv4 address
 * in time, UDP queries race against a fixed server list, and the request goes through
 * HttpWebRequest straight to the winning address with the original Host header. Lookups and warmup
 * share one process-wide cache that only ClearDnsCache empties.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// All state is static, so the DNS cache is shared by every caller and thread in the process.
    /// </summary>
    public static class AppDnsFallback
    {
        /// <summary>
        /// ResolveWithUdpDnsAsync queries all of these in parallel. QueryARecordAsync parses each
        /// entry with IPAddress.Parse, so every entry must be a literal address, and it sends to
        /// port 53.
        /// </summary>
        private static readonly string[] FallbackDnsServers = new[]
        {
            "8.8.8.8",
            "8.8.4.4",
            "217.218.127.127",
            "217.218.155.155",
        };

        /// <summary>
        /// Per-server wait for one UDP reply. A server that takes longer counts as failed for that
        /// query.
        /// </summary>
        private static readonly TimeSpan DnsQueryTimeout = TimeSpan.FromMilliseconds(900);
        /// <summary>
        /// A host the system resolver cannot answer within this window is handed to the UDP
        /// fallback.
        /// </summary>
        private static readonly TimeSpan SystemDnsTimeout = TimeSpan.FromMilliseconds(700);
        /// <summary>
        /// Counts total attempts, not retries, so there are at most three waits. It bounds both the
        /// HTTP send loop and the host resolution loop.
        /// </summary>
        private const int NetworkRetryAttempts = 4;
        /// <summary>
        /// GetRetryDelay multiplies this by attempt minus one, with a minimum factor of one.
        /// </summary>
        private static readonly TimeSpan NetworkRetryBaseDelay = TimeSpan.FromMilliseconds(1300);
        /// <summary>
        /// Upper bound for GetRetryDelay. For example, attempt 5 would give 1300 × 4 = 5200 ms,
        /// which is capped to 4200 ms.
        /// </summary>
        private static readonly TimeSpan NetworkRetryMaxDelay = TimeSpan.FromMilliseconds(4200);
        /// <summary>
        /// Used for a 429 response that has no usable Retry-After header.
        /// </summary>
        private static readonly TimeSpan RateLimitRetryDelay = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Caps every HTTP status retry wait, including server-supplied Retry-After values. For
        /// example, a Retry-After of 60 s becomes a 15 s wait.
        /// </summary>
        private static readonly TimeSpan MaxHttpRetryDelay = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Width of the semaphore in WarmupDomainsForAppAsync.
        /// </summary>
        private const int MaxConcurrentDomainWarmups = 4;
        /// <summary>
        /// Keys come from NormalizeDnsCacheKey. Entries have no expiry and stay until they are
        /// overwritten or ClearDnsCache runs.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DnsCacheEntry> DnsCache =
            new ConcurrentDictionary<string, DnsCacheEntry>();

        public static Task<HttpResponseMessage> GetAsync(HttpClient client, string requestUri)
        {
            return GetAsync(client, requestUri, CancellationToken.None);
        }

        public static Task<HttpResponseMessage> GetAsync(
            HttpClient client,
            string requestUri,
            CancellationToken cancellationToken)
        {
            return SendAsync(client, new HttpRequestMessage(HttpMethod.Get, requestUri), cancellationToken);
        }

        public static Task<HttpResponseMessage> PostAsync(
            HttpClient client,
            string requestUri,
            HttpContent content)
        {
            return PostAsync(client, requestUri, content, CancellationToken.None);
        }

        public static Task<HttpResponseMessage> PostAsync(
            HttpClient client,
            string requestUri,
            HttpContent content,
            CancellationToken cancellationToken)
        {
            // SendAsync reads the content into a byte array before the first attempt, so a
            // stream-backed content is consumed once, up front.
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = content
            };

            return SendAsync(client, request, cancellationToken);
        }

        public static Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request)
        {
            return SendAsync(client, request, CancellationToken.None);
        }

        public static async Task<HttpResponseMessage> SendAsync(
            HttpClient client,
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The default completion option buffers the whole response body before the task
            // completes.
            return await SendAsync(client, request, cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> SendAsync(
            HttpClient client,
            HttpRequestMessage request,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // HttpClient will not send the same HttpRequestMessage twice, so the method, URI,
            // headers and body bytes are captured once and a new message is built for each
            // attempt.
            var snapshot = await CreateRequestSnapshotAsync(request).ConfigureAwait(false);
            Exception lastTransientException = null;
            // Used only in log messages and passed to the wait helper.
            var retryHost = snapshot.RequestUri?.Host;
            // Set only after a transient exception. Transient status codes wait inside the loop
            // instead, so this stays false for them.
            var delayBeforeAttempt = false;

            // On the fourth attempt, both the transient-status branch and the exception filter are
            // false. The response is returned as it is, even a 503, and any exception propagates
            // unchanged.
            for (var attempt = 1; attempt <= NetworkRetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (delayBeforeAttempt)
                {
                    // The wait uses the new attempt number: attempt 2 waits 1300 ms, attempt 3
                    // waits 2600 ms, and attempt 4 waits 3900 ms.
                    await WaitBeforeNetworkRetryAsync(retryHost, attempt, cancellationToken).ConfigureAwait(false);
                    delayBeforeAttempt = false;
                }

                // Each attempt owns and disposes its own message, built from the snapshot.
                using (var attemptRequest = CreateRequestFromSnapshot(snapshot))
                {
                    // Client defaults are placed on the message itself so the HttpWebRequest
                    // fallback path carries them too. Headers the request already sets take
                    // precedence.
                    CopyDefaultHeaders(client, attemptRequest);
                    try
                    {
                        var response = await SendSingleAttemptAsync(client, attemptRequest, cancellationToken, completionOption).ConfigureAwait(false);
                        if (IsTransientStatusCode(response.StatusCode) && attempt < NetworkRetryAttempts)
                        {
                            App.LogWarning($"Transient HTTP {(int)response.StatusCode} from {retryHost}; retry {attempt}/{NetworkRetryAttempts}");
                            // The delay is computed before disposal because it may read the
                            // Retry-After header from this response.
                            var httpRetryDelay = GetHttpRetryDelay(response, attempt);
                            // The transient response is discarded, so it is disposed before
                            // waiting.
                            response.Dispose();
                            await WaitBeforeHttpRetryAsync(httpRetryDelay, retryHost, attempt, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        return response;
                    }
                    catch (Exception ex) when (IsTransientNetworkException(ex, cancellationToken) && attempt < NetworkRetryAttempts)
                    {
                        lastTransientException = ex;
                        // The wait is deferred to the top of the next iteration, so the
                        // cancellation check runs before it.
                        delayBeforeAttempt = true;
                        App.LogWarning($"Temporary network failure for {retryHost}; retry {attempt}/{NetworkRetryAttempts}", ex);
                    }
                }
            }

            if (lastTransientException != null)
            {
                throw lastTransientException;
            }

            using (var finalRequest = CreateRequestFromSnapshot(snapshot))
            {
                CopyDefaultHeaders(client, finalRequest);
                return await SendSingleAttemptAsync(client, finalRequest, cancellationToken, completionOption).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one attempt, choosing between the normal HttpClient pipeline and the
        /// resolved-address path.
        /// </summary>
        private static async Task<HttpResponseMessage> SendSingleAttemptAsync(
            HttpClient client,
            HttpRequestMessage request,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption)
        {
            var originalUri = request.RequestUri;
            // IP literals, non-http schemes and relative URIs never use the fallback.
            if (originalUri == null || !CanUseDnsFallback(originalUri))
            {
                return await client.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            }

            // The address found here is discarded, because the client pipeline does its own
            // lookup. This call only decides whether the fallback is needed.
            if (await CanResolveWithWindowsDnsAsync(originalUri.Host, cancellationToken).ConfigureAwait(false))
            {
                return await client.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            }

            try
            {
                // Checks the shared cache before querying, so after a host has been resolved once,
                // later attempts skip the UDP race.
                var resolvedIp = await ResolveWithFallbackDnsAsync(originalUri.Host, cancellationToken).ConfigureAwait(false);
                if (resolvedIp != null)
                {
                    // HttpWebRequest's async calls ignore its Timeout, so the client's timeout is
                    // applied through the token that aborts the request.
                    using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        timeoutSource.CancelAfter(client.Timeout);
                        return await SendWithResolvedEndpointAsync(request, originalUri, resolvedIp, timeoutSource.Token).ConfigureAwait(false);
                    }
                }

                // HttpRequestException counts as transient in IsTransientNetworkException, so
                // SendAsync retries an unresolved host on its remaining attempts.
                throw new HttpRequestException("DorviRia app DNS could not resolve " + originalUri.Host);
            }
            catch (Exception ex)
            {
                // Every failure on the fallback path is logged here, then rethrown unchanged so
                // the retry classification still sees the original type.
                App.LogError("DorviRia app DNS request failed for " + originalUri.Host, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the request with HttpWebRequest to the resolved IP while presenting the original
        /// host name. The result is wrapped as an HttpResponseMessage.
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithResolvedEndpointAsync(
            HttpRequestMessage request,
            Uri originalUri,
            IPAddress resolvedIp,
            CancellationToken cancellationToken)
        {
            var resolvedUri = BuildResolvedEndpointUri(originalUri, resolvedIp);
            var webRequest = WebRequest.CreateHttp(resolvedUri);
            // The Host header keeps a non-default port, for example "name:8443", and for default
            // ports it is just the host name.
            webRequest.Host = originalUri.IsDefaultPort ? originalUri.Host : originalUri.Authority;
            webRequest.Method = request.Method.Method;
            webRequest.AllowAutoRedirect = true;
            webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The connection targets an IP address, so the callback is given the original URI,
            // letting validation be done against the requested host name.
            webRequest.ServerCertificateValidationCallback = delegate(
                object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
            {
                return DorviRiaCertificateValidation.Validate(originalUri, chain, sslPolicyErrors);
            };
            // Client default headers were already merged into the request by SendAsync, so they
            // travel through this copy.
            CopyRequestHeaders(request, webRequest);
            // When the token fires, whether from the caller or the client timeout source, the
            // request is aborted, which makes its pending async calls fail.
            var cancellationRegistration = cancellationToken.Register(delegate(object state)
            {
                ((HttpWebRequest)state).Abort();
            }, webRequest);

            try
            {
                byte[] requestBytes = null;
                if (request.Content != null)
                {
                    // Content headers are applied before the body stream is opened, because
                    // HttpWebRequest ignores header changes after that point.
                    CopyContentHeaders(request.Content, webRequest);
                    requestBytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }

                if (requestBytes != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // ContentLength is set even when the body is empty, so a bodyless POST sends a
                    // length of zero. The request stream is opened only when there are bytes to
                    // write.
                    webRequest.ContentLength = requestBytes.Length;
                    if (requestBytes.Length > 0)
                    {
                        using (var requestStream = await webRequest.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await requestStream.WriteAsync(requestBytes, 0, requestBytes.Length, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                HttpWebResponse webResponse;
                try
                {
                    webResponse = (HttpWebResponse)await webRequest.GetResponseAsync().ConfigureAwait(false);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
                {
                    webResponse = errorResponse;
                }
                catch (WebException ex) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("The fallback HTTP request was canceled.", ex, cancellationToken);
                }

                try
                {
                    var response = new HttpResponseMessage(webResponse.StatusCode)
                    {
                        ReasonPhrase = webResponse.StatusDescription,
                        RequestMessage = request,
                        Version = webResponse.ProtocolVersion
                    };

                    var responseStream = webResponse.GetResponseStream();
                    // The content takes ownership of the web response, so disposing the
                    // HttpResponseMessage releases the connection. A missing stream becomes an
                    // empty one.
                    response.Content = new WebResponseContent(webResponse, responseStream ?? Stream.Null);
                    // Each header goes to the response headers first. Names that collection
                    // rejects, such as content headers, go to the content headers instead.
                    foreach (var headerName in webResponse.Headers.AllKeys)
                    {
                        var headerValues = webResponse.Headers.GetValues(headerName);
                        if (!response.Headers.TryAddWithoutValidation(headerName, headerValues))
                        {
                            response.Content.Headers.TryAddWithoutValidation(headerName, headerValues);
                        }
                    }

                    return response;
                }
                catch
                {
                    // If building the message fails, the web response is disposed before the
                    // exception continues.
                    webResponse.Dispose();
                    throw;
                }
            }
            finally
            {
                // Removing the registration on every path means the token can no longer abort the
                // request after this method returns, including while the caller is reading the
                // body.
                cancellationRegistration.Dispose();
            }
        }

        /// <summary>
        /// UriBuilder keeps every part except the host, which becomes the IP text.
        /// </summary>
        private static Uri BuildResolvedEndpointUri(Uri originalUri, IPAddress resolvedIp)
        {
            var builder = new UriBuilder(originalUri)
            {
                Host = resolvedIp.ToString()
            };
            return builder.Uri;
        }

        /// <summary>
        /// HttpWebRequest rejects several standard headers in its Headers collection and exposes
        /// them as properties instead, so these are routed by name.
        /// </summary>
        private static void CopyRequestHeaders(HttpRequestMessage source, HttpWebRequest destination)
        {
            foreach (var header in source.Headers)
            {
                // Multiple values are joined into one comma-separated value.
                var headerValue = string.Join(", ", header.Value);
                // Host is skipped because SendWithResolvedEndpointAsync sets it from the original
                // URI.
                if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (header.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    destination.UserAgent = headerValue;
                }
                else if (header.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase))
                {
                    destination.Accept = headerValue;
                }
                else if (header.Key.Equals("Referer", StringComparison.OrdinalIgnoreCase))
                {
                    destination.Referer = headerValue;
                }
                else if (header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the value "close" turns keep-alive off. Any other Connection value
                    // leaves it on, and the header text itself is not copied.
                    destination.KeepAlive = !headerValue.Equals("close", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // The indexer replaces any value already set for that name.
                    destination.Headers[header.Key] = headerValue;
                }
            }
        }

        /// <summary>
        /// Content-Length is skipped because the caller sets ContentLength from the actual byte
        /// count.
        /// </summary>
        private static void CopyContentHeaders(HttpContent source, HttpWebRequest destination)
        {
            foreach (var header in source.Headers)
            {
                var headerValue = string.Join(", ", header.Value);
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    destination.ContentType = headerValue;
                }
                else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    destination.Headers[header.Key] = headerValue;
                }
            }
        }

        public static Task<string> ResolveAddressForAppAsync(string address)
        {
            return ResolveAddressForAppAsync(address, CancellationToken.None);
        }

        /// <summary>
        /// Returns the input unchanged when it is blank or has no host, the bare host when it is an
        /// IP literal, and otherwise resolved IPv4 text. It returns null when every lookup fails.
        /// </summary>
        public static async Task<string> ResolveAddressForAppAsync(string address, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }

            // Accepts full URIs, host:port pairs and bare names. Any scheme, port and path are
            // dropped.
            var host = ExtractHost(address);
            if (string.IsNullOrWhiteSpace(host))
            {
                return address;
            }

            IPAddress literalIp;
            if (IPAddress.TryParse(host, out literalIp))
            {
                return host;
            }

            var resolvedIp = await ResolveHostAddressForAppAsync(host, cancellationToken).ConfigureAwait(false);
            return resolvedIp?.ToString();
        }

        /// <summary>
        /// Replaces the host part of an endpoint with a resolved IPv4 address and keeps its port.
        /// On any failure, it returns the original string.
        /// </summary>
        public static async Task<string> ResolveEndpointForAppAsync(string endpoint, CancellationToken cancellationToken)
        {
            string host;
            string port;
            if (!TryParseEndpoint(endpoint, out host, out port))
            {
                // Unparsable input, such as an unbracketed value with several colons, is returned
                // unchanged.
                return endpoint;
            }

            IPAddress literalIp;
            if (IPAddress.TryParse(host, out literalIp))
            {
                return endpoint;
            }

            var resolvedIp = await ResolveHostAddressForAppAsync(host, cancellationToken).ConfigureAwait(false);
            if (resolvedIp == null)
            {
                App.LogWarning("WireSock endpoint DNS could not resolve " + host + "; using original endpoint");
                return endpoint;
            }

            // The resolver only returns IPv4 addresses, so the result needs no brackets.
            // "vpn.example.net:51820" becomes "<ipv4>:51820".
            var resolvedEndpoint = FormatEndpoint(resolvedIp.ToString(), port);
            App.LogInfo($"WireSock endpoint resolved: {host} -> {resolvedIp}");
            return resolvedEndpoint;
        }

        public static Task WarmupKnownAppDomainsAsync()
        {
            return WarmupKnownAppDomainsAsync(CancellationToken.None);
        }

        public static Task WarmupKnownAppDomainsAsync(CancellationToken cancellationToken)
        {
            return WarmupDomainsForAppAsync(GetKnownAppDnsWarmupValues(), cancellationToken);
        }

        public static Task WarmupDomainsFromJsonAsync(string json)
        {
            return WarmupDomainsFromJsonAsync(json, CancellationToken.None);
        }

        /// <summary>
        /// Adds every string "address" property found in the JSON to the configured URLs. A parse
        /// failure is logged and warmup still runs for the configured URLs alone.
        /// </summary>
        public static async Task WarmupDomainsFromJsonAsync(string json, CancellationToken cancellationToken)
        {
            var values = GetKnownAppDnsWarmupValues();
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    CollectAddressValues(JToken.Parse(json), values);
                }
                catch (Exception ex)
                {
                    App.LogIgnoredException("Failed to parse API JSON address values for DNS warmup", ex);
                }
            }

            await WarmupDomainsForAppAsync(values, cancellationToken).ConfigureAwait(false);
        }

        public static Task WarmupDomainsForAppAsync(IEnumerable<string> values)
        {
            return WarmupDomainsForAppAsync(values, CancellationToken.None);
        }

        /// <summary>
        /// Extracts host names from free-form strings and resolves each one once, so that later
        /// requests and endpoint lookups are served from the cache.
        /// </summary>
        public static async Task WarmupDomainsForAppAsync(IEnumerable<string> values, CancellationToken cancellationToken)
        {
            if (values == null)
            {
                return;
            }

            // Duplicates collapse here, and NormalizeDnsCacheKey has already lowercased each host.
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                foreach (var candidate in ExtractWarmupHosts(value))
                {
                    var host = NormalizeDnsCacheKey(candidate);
                    // IP literals need no lookup, so they are left out.
                    if (!string.IsNullOrWhiteSpace(host) && !IPAddress.TryParse(host, out _))
                    {
                        hosts.Add(host);
                    }
                }
            }

            if (hosts.Count == 0)
            {
                return;
            }

            var resolvedCount = 0;
            // At most four hosts resolve at once. Each resolution can run up to four rounds with
            // waits of its own.
            using (var semaphore = new SemaphoreSlim(MaxConcurrentDomainWarmups))
            {
                // ToList starts every task immediately. The tasks then queue on the semaphore.
                var tasks = hosts.Select(async host =>
                {
                    // The wait sits outside the try, so a canceled wait never releases a slot it
                    // did not take.
                    await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        var resolved = await ResolveHostAddressForAppAsync(host, cancellationToken).ConfigureAwait(false);
                        if (resolved != null)
                        {
                            // The lambdas run concurrently, so the counter is updated atomically.
                            Interlocked.Increment(ref resolvedCount);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that Task.WhenAll reports it. Any other
                        // failure is logged for that host only.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        App.LogIgnoredException("App DNS warmup failed for " + host, ex);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }).ToList();

                try
                {
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                    App.LogInfo($"App DNS warmup completed. Domains: {hosts.Count}, Resolved: {resolvedCount}");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is logged with the partial count and not rethrown, so the
                    // caller sees normal completion.
                    App.LogWarning($"App DNS warmup canceled. Domains: {hosts.Count}, Resolved: {resolvedCount}");
                }
            }
        }

        /// <summary>
        /// Seeds warmup with the two configured base URLs, skipping blank ones.
        /// </summary>
        private static HashSet<string> GetKnownAppDnsWarmupValues()
        {
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddDnsWarmupValue(values, Config.ApiBaseUrl);
            AddDnsWarmupValue(values, Config.NodeBaseUrl);
            return values;
        }

        /// <summary>
        /// Walks the whole JSON tree depth-first and collects the string value of every property
        /// named "address", in any letter case, at any depth.
        /// </summary>
        private static void CollectAddressValues(JToken token, ISet<string> values)
        {
            if (token == null || values == null)
            {
                return;
            }

            if (token is JProperty property)
            {
                if (string.Equals(property.Name, "address", StringComparison.OrdinalIgnoreCase) &&
                    property.Value?.Type == JTokenType.String)
                {
                    AddDnsWarmupValue(values, property.Value.ToString());
                }

                // The walk also descends into the property's value, so address properties nested
                // under any property are found too.
                CollectAddressValues(property.Value, values);
                return;
            }

            // Objects and arrays both expose their members as children, so this single loop covers
            // both.
            foreach (var child in token.Children())
            {
                CollectAddressValues(child, values);
            }
        }

        private static void AddDnsWarmupValue(ISet<string> values, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        /// <summary>
        /// Yields candidate host names lazily from a URI, an endpoint or free text. The same host
        /// may be yielded more than once, and the caller removes duplicates.
        /// </summary>
        private static IEnumerable<string> ExtractWarmupHosts(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                yield break;
            }

            var trimmed = value.Trim();
            // A host from a whole-value URI is yielded without the IsLikelyDnsHost check. The
            // caller later drops it if it is an IP literal.
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var directUri) &&
                !string.IsNullOrWhiteSpace(directUri.Host))
            {
                yield return directUri.Host;
            }

            if (TryParseEndpoint(trimmed, out var endpointHost, out var endpointPort) &&
                IsLikelyDnsHost(endpointHost))
            {
                yield return endpointHost;
            }

            // Splits free text so that quoted or bracketed names and lists such as "a.example.net,
            // b.example.net:443" yield separate tokens.
            var separators = new[] { ' ', '\t', '\r', '\n', ',', ';', '"', '\'', '(', ')', '[', ']', '{', '}', '<', '>' };
            foreach (var part in trimmed.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Removes trailing punctuation, so "api.example.net." at the end of a sentence and
                // "api.example.net:" both become "api.example.net".
                var candidate = part.Trim().TrimEnd('.', ':', '/', '?', '&', '=');
                if (Uri.TryCreate(candidate, UriKind.Absolute, out var candidateUri) &&
                    !string.IsNullOrWhiteSpace(candidateUri.Host))
                {
                    candidate = candidateUri.Host;
                }

                // TryParseEndpoint drops any port, and the heuristic filters out plain words that
                // contain no dot.
                if (TryParseEndpoint(candidate, out var candidateHost, out _) &&
                    IsLikelyDnsHost(candidateHost))
                {
                    yield return candidateHost;
                }
            }
        }

        /// <summary>
        /// A cheap filter for text that looks like a DNS name. It rejects IP literals, names
        /// without a dot, empty labels, names made only of one-character labels, and labels that
        /// are too long or have a hyphen at either end.
        /// </summary>
        private static bool IsLikelyDnsHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            host = host.Trim().Trim('[', ']').TrimEnd('.');
            if (IPAddress.TryParse(host, out _))
            {
                return false;
            }

            // char.IsLetterOrDigit also accepts non-ASCII letters, so internationalized names in
            // Unicode form pass this check.
            if (!host.Contains(".") || !host.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.'))
            {
                return false;
            }

            var labels = host.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty labels are caught by comparing counts. For "a..b", the split gives 2 labels
            // but there are 2 dots, so 3 labels would be needed, and the name is rejected.
            if (labels.Length < 2 || labels.Length != host.Count(ch => ch == '.') + 1)
            {
                return false;
            }

            // Rejects short dotted tokens such as "a.b" or "x.y.z".
            if (labels.All(label => label.Length == 1))
            {
                return false;
            }

            // The 63-character limit and the hyphen rules apply to every label.
            return labels.All(label =>
                label.Length > 0 &&
                label.Length <= 63 &&
                !label.StartsWith("-") &&
                !label.EndsWith("-"));
        }

        /// <summary>
        /// True only when the system resolver returns an IPv4 address within its timeout.
        /// </summary>
        private static async Task<bool> CanResolveWithWindowsDnsAsync(string host, CancellationToken cancellationToken)
        {
            return await ResolveWithWindowsDnsAsync(host, cancellationToken).ConfigureAwait(false) != null;
        }

        private static async Task<RequestSnapshot> CreateRequestSnapshotAsync(HttpRequestMessage request)
        {
            var snapshot = new RequestSnapshot
            {
                Method = request.Method,
                RequestUri = request.RequestUri,
                Version = request.Version,
                Headers = request.Headers.Select(header => new KeyValuePair<string, IEnumerable<string>>(
                    header.Key,
                    header.Value.ToArray())).ToList(),
                ContentHeaders = new List<KeyValuePair<string, IEnumerable<string>>>()
            };

            if (request.Content != null)
            {
                // The body is read once here. Each rebuilt message gets its own ByteArrayContent
                // over these bytes.
                snapshot.ContentBytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                snapshot.ContentHeaders = request.Content.Headers.Select(header => new KeyValuePair<string, IEnumerable<string>>(
                    header.Key,
                    header.Value.ToArray())).ToList();
            }

            return snapshot;
        }

        private static HttpRequestMessage CreateRequestFromSnapshot(RequestSnapshot snapshot)
        {
            var request = new HttpRequestMessage(snapshot.Method, snapshot.RequestUri)
            {
                Version = snapshot.Version
            };

            foreach (var header in snapshot.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
            {
                // Adding without validation keeps the values exactly as they were captured.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (snapshot.ContentBytes != null)
            {
                request.Content = new ByteArrayContent(snapshot.ContentBytes);
                foreach (var header in snapshot.ContentHeaders ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// Waits for the retry delay while polling network availability every 500 ms. The host
        /// parameter is not read.
        /// </summary>
        private static async Task WaitBeforeNetworkRetryAsync(string host, int attempt, CancellationToken cancellationToken)
        {
            var delay = GetRetryDelay(attempt);
            var deadlineUtc = DateTime.UtcNow + delay;

            // If the network never comes back, the loop still ends at the deadline and the
            // caller's next attempt runs anyway.
            while (DateTime.UtcNow < deadlineUtc)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Once the network is up, the method sleeps for the rest of the delay, so the
                // total wait stays close to the planned delay.
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    var remainingDelay = deadlineUtc - DateTime.UtcNow;
                    if (remainingDelay > TimeSpan.Zero)
                    {
                        await Task.Delay(remainingDelay, cancellationToken).ConfigureAwait(false);
                    }

                    return;
                }

                // This poll can overshoot the deadline by up to 500 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Linear backoff. Attempts 1 and 2 give 1300 ms, attempt 3 gives 2600 ms, attempt 4 gives
        /// 3900 ms, and later attempts are capped at 4200 ms.
        /// </summary>
        private static TimeSpan GetRetryDelay(int attempt)
        {
            var factor = Math.Max(1, attempt - 1);
            var milliseconds = Math.Min(
                NetworkRetryMaxDelay.TotalMilliseconds,
                NetworkRetryBaseDelay.TotalMilliseconds * factor);
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        /// <summary>
        /// Uses attempt + 1, so an HTTP retry after attempt 1 waits 1300 ms, the same as a network
        /// retry before attempt 2.
        /// </summary>
        private static TimeSpan GetHttpRetryDelay(HttpResponseMessage response, int attempt)
        {
            var delay = GetRetryDelay(attempt + 1);
            if (response != null && (int)response.StatusCode == 429)
            {
                // For a 429 response, the wait is the larger of the backoff and Retry-After, or 8
                // s when that header is absent. For example, after attempt 2 that is max(2600 ms,
                // 8 s) = 8 s.
                delay = Max(delay, GetRetryAfterDelay(response) ?? RateLimitRetryDelay);
            }

            return delay > MaxHttpRetryDelay ? MaxHttpRetryDelay : delay;
        }

        private static async Task WaitBeforeHttpRetryAsync(TimeSpan delay, string host, int attempt, CancellationToken cancellationToken)
        {
            // A zero delay, such as a Retry-After date already in the past, means no wait and no
            // log message.
            if (delay <= TimeSpan.Zero)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(host))
            {
                App.LogWarning($"Waiting {delay.TotalSeconds:0.#}s before retrying {host}; next attempt {attempt + 1}/{NetworkRetryAttempts}");
            }

            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the Retry-After wait from either a delta or an absolute date. It returns null
        /// when the header is absent or unreadable.
        /// </summary>
        private static TimeSpan? GetRetryAfterDelay(HttpResponseMessage response)
        {
            try
            {
                if (response?.Headers?.RetryAfter == null)
                {
                    return null;
                }

                if (response.Headers.RetryAfter.Delta.HasValue)
                {
                    return response.Headers.RetryAfter.Delta.Value;
                }

                if (response.Headers.RetryAfter.Date.HasValue)
                {
                    // A date in the past gives zero. GetHttpRetryDelay then falls back to the
                    // backoff, because it takes the larger value.
                    var delay = response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                    return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to parse Retry-After header", ex);
            }

            return null;
        }

        private static TimeSpan Max(TimeSpan left, TimeSpan right)
        {
            return left >= right ? left : right;
        }

        /// <summary>
        /// Timeout (408), 425, rate limit (429), 500, 502, 503 and 504 are retried. Every other
        /// status is returned to the caller on the first try.
        /// </summary>
        private static bool IsTransientStatusCode(HttpStatusCode statusCode)
        {
            var value = (int)statusCode;
            return statusCode == HttpStatusCode.RequestTimeout ||
                   value == 408 ||
                   value == 425 ||
                   value == 429 ||
                   value == 500 ||
                   value == 502 ||
                   value == 503 ||
                   value == 504;
        }

        private static bool IsTransientNetworkException(Exception ex, CancellationToken cancellationToken)
        {
            if (ex == null)
            {
                return false;
            }

            // Once the caller cancels, no exception is treated as transient, whatever its type.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // A TaskCanceledException while the caller's token is still live, such as HttpClient's
            // own timeout, is retried.
            if (ex is TaskCanceledException)
            {
                return !cancellationToken.IsCancellationRequested;
            }

            // Other cancellations, including the OperationCanceledException from the fallback
            // path, are not retried.
            if (ex is OperationCanceledException)
            {
                return false;
            }

            if (ex is HttpRequestException ||
                ex is WebException ||
                ex is SocketException)
            {
                return true;
            }

            // Walks the inner-exception chain. A null inner exception ends the walk with false.
            return IsTransientNetworkException(ex.InnerException, cancellationToken);
        }

        /// <summary>
        /// The fallback applies only to http or https URIs whose host is a name rather than an IP
        /// literal.
        /// </summary>
        private static bool CanUseDnsFallback(Uri uri)
        {
            if (uri == null || string.IsNullOrWhiteSpace(uri.Host))
            {
                return false;
            }

            IPAddress literalIp;
            if (IPAddress.TryParse(uri.Host, out literalIp))
            {
                return false;
            }

            return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                   uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyDefaultHeaders(HttpClient client, HttpRequestMessage request)
        {
            foreach (var header in client.DefaultRequestHeaders)
            {
                if (!request.Headers.Contains(header.Key))
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }

        private static string ExtractHost(string address)
        {
            var trimmed = address.Trim();
            Uri uri;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host;
            }

            if (Uri.TryCreate("tcp://" + trimmed, UriKind.Absolute, out var tcpUri) &&
                !string.IsNullOrWhiteSpace(tcpUri.Host))
            {
                return tcpUri.Host;
            }

            var slash = trimmed.IndexOf('/');
            if (slash >= 0)
            {
                trimmed = trimmed.Substring(0, slash);
            }

            var lastColon = trimmed.LastIndexOf(':');
            // Strips a port only when there is exactly one colon. Text with several colons, such
            // as a bare IPv6 address, is kept whole.
            if (lastColon > 0 && trimmed.IndexOf(':') == lastColon)
            {
                trimmed = trimmed.Substring(0, lastColon);
            }

            // Brackets are removed so that a bracketed IPv6 literal can be parsed by
            // IPAddress.TryParse.
            return trimmed.Trim('[', ']');
        }

        /// <summary>
        /// Splits an endpoint into host and optional port. It accepts an absolute URI, "[v6]:port",
        /// "host:port" or a bare host, and rejects unbracketed text with several colons.
        /// </summary>
        private static bool TryParseEndpoint(string endpoint, out string host, out string port)
        {
            host = null;
            port = null;

            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return false;
            }

            var trimmed = endpoint.Trim();
            Uri uri;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && !string.IsNullOrWhiteSpace(uri.Host))
            {
                host = uri.Host;
                if (!uri.IsDefaultPort)
                {
                    port = uri.Port.ToString();
                }

                return true;
            }

            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                var end = trimmed.IndexOf(']');
                // Fails on a missing closing bracket or an empty pair "[]".
                if (end <= 1)
                {
                    return false;
                }

                host = trimmed.Substring(1, end - 1);
                // A port is taken only if at least one character follows the colon. For
                // "[::1]:51820", the host is "::1" and the port is "51820".
                if (trimmed.Length > end + 2 && trimmed[end + 1] == ':')
                {
                    port = trimmed.Substring(end + 2);
                }

                return !string.IsNullOrWhiteSpace(host);
            }

            var lastColon = trimmed.LastIndexOf(':');
            if (lastColon > 0 && trimmed.IndexOf(':') == lastColon)
            {
                host = trimmed.Substring(0, lastColon);
                port = trimmed.Substring(lastColon + 1);
                return !string.IsNullOrWhiteSpace(host);
            }

            if (trimmed.IndexOf(':') >= 0)
            {
                return false;
            }

            host = trimmed;
            return !string.IsNullOrWhiteSpace(host);
        }

        private static string FormatEndpoint(string host, string port)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                return host;
            }

            return host + ":" + port;
        }

        /// <summary>
        /// Resolves with the system resolver within SystemDnsTimeout. Timeouts, cancellation and
        /// errors all become null.
        /// </summary>
        private static async Task<IPAddress> ResolveWithWindowsDnsAsync(string host, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }

            try
            {
                var resolveTask = Dns.GetHostAddressesAsync(host);
                // The timeout delay is tied to the caller's token. Cancellation makes that task
                // finish first, so the method returns null instead of throwing.
                var timeoutTask = Task.Delay(SystemDnsTimeout, cancellationToken);
                var completedTask = await Task.WhenAny(resolveTask, timeoutTask).ConfigureAwait(false);
                if (completedTask != resolveTask)
                {
                    return null;
                }

                var addresses = await resolveTask.ConfigureAwait(false);
                // Only IPv4 addresses are used, so a host with only IPv6 records yields null.
                return addresses?.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Windows DNS resolve failed for " + host, ex);
                return null;
            }
        }

        /// <summary>
        /// Resolves a host for app use. It serves cache hits directly, and otherwise runs up to
        /// four rounds, each trying the system resolver and then the UDP fallback, with backoff
        /// waits between rounds.
        /// </summary>
        private static async Task<IPAddress> ResolveHostAddressForAppAsync(
            string host,
            CancellationToken cancellationToken)
        {
            var cacheKey = NormalizeDnsCacheKey(host);
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                return null;
            }

            if (TryGetCachedAddress(cacheKey, out var cached))
            {
                return cached;
            }

            for (var attempt = 1; attempt <= NetworkRetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (attempt > 1)
                {
                    await WaitBeforeNetworkRetryAsync(cacheKey, attempt, cancellationToken).ConfigureAwait(false);
                }

                var resolvedIp = await ResolveWithWindowsDnsAsync(cacheKey, cancellationToken).ConfigureAwait(false);
                if (resolvedIp != null)
                {
                    // Only system-resolver results are cached here. The fallback path caches its
                    // own results.
                    CacheResolvedAddress(cacheKey, resolvedIp);
                    return resolvedIp;
                }

                try
                {
                    var fallbackIp = await ResolveWithFallbackDnsAsync(cacheKey, cancellationToken).ConfigureAwait(false);
                    if (fallbackIp != null)
                    {
                        // A null fallback result is not an exception, so the loop simply goes on
                        // to the next round.
                        return fallbackIp;
                    }
                }
                catch (Exception ex) when (IsTransientNetworkException(ex, cancellationToken) && attempt < NetworkRetryAttempts)
                {
                    App.LogWarning($"Temporary DNS resolve failure for {cacheKey}; retry {attempt}/{NetworkRetryAttempts}: {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves through the UDP server race, returning a cached address first when one exists.
        /// </summary>
        private static async Task<IPAddress> ResolveWithFallbackDnsAsync(string host, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }

            var cacheKey = NormalizeDnsCacheKey(host);
            if (TryGetCachedAddress(cacheKey, out var cached))
            {
                return cached;
            }

            var udpResolved = await ResolveWithUdpDnsAsync(cacheKey, cancellationToken).ConfigureAwait(false);
            if (udpResolved != null)
            {
                CacheResolvedAddress(cacheKey, udpResolved);
                return udpResolved;
            }

            App.LogWarning("All configured fallback DNS servers failed for " + host);
            return null;
        }

        /// <summary>
        /// Produces the shared cache key. For example, " [API.Example.NET.] " becomes
        /// "api.example.net".
        /// </summary>
        private static string NormalizeDnsCacheKey(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }

            return host.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        }

        public static void ClearDnsCache()
        {
            DnsCache.Clear();
        }

        /// <summary>
        /// Returns false for blank keys, missing entries and entries without an address.
        /// </summary>
        private static bool TryGetCachedAddress(string cacheKey, out IPAddress address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                return false;
            }

            if (!DnsCache.TryGetValue(cacheKey, out var entry))
            {
                return false;
            }

            address = entry.Address;
            return address != null;
        }

        private static void CacheResolvedAddress(string cacheKey, IPAddress address)
        {
            if (string.IsNullOrWhiteSpace(cacheKey) || address == null)
            {
                return;
            }

            // The indexer replaces an existing entry, so the last successful resolution for a key
            // wins.
            DnsCache[cacheKey] = new DnsCacheEntry(address);
        }

        /// <summary>
        /// Sends the query to every fallback server at once and returns the first address any of
        /// them yields. It returns null when all of them fail or time out.
        /// </summary>
        private static async Task<IPAddress> ResolveWithUdpDnsAsync(
            string host,
            CancellationToken cancellationToken)
        {
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // All queries share the linked token, so a single Cancel stops the queries that
                // are still running.
                var tasks = FallbackDnsServers
                    .Select(dnsServer => QueryARecordSafeAsync(host, dnsServer, DnsQueryTimeout, linkedCts.Token))
                    .ToList();

                while (tasks.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var completed = await Task.WhenAny(tasks).ConfigureAwait(false);
                    tasks.Remove(completed);

                    // QueryARecordSafeAsync catches every exception, so awaiting a completed task
                    // gives an address or null.
                    var resolved = await completed.ConfigureAwait(false);
                    if (resolved != null)
                    {
                        try
                        {
                            // Cancels the losing queries. The linked source is disposed when the
                            // using block ends.
                            linkedCts.Cancel();
                        }
                        catch (Exception ex)
                        {
                            App.LogIgnoredException("Failed to cancel DNS race after successful resolution", ex);
                        }
                        return resolved;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Wraps a single query so that failures become null and are logged. Logging is suppressed
        /// once the race has been canceled.
        /// </summary>
        private static async Task<IPAddress> QueryARecordSafeAsync(
            string host,
            string dnsServer,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            try
            {
                var resolved = await QueryARecordAsync(host, dnsServer, timeout, cancellationToken).ConfigureAwait(false);
                if (resolved == null && !cancellationToken.IsCancellationRequested)
                {
                    App.LogWarning("Fallback DNS " + dnsServer + " failed to resolve " + host);
                }

                return resolved;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    App.LogWarning("Fallback DNS " + dnsServer + " failed to resolve " + host + ": " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Sends one UDP query and waits up to the timeout for a reply. It returns null on timeout
        /// or cancellation.
        /// </summary>
        private static async Task<IPAddress> QueryARecordAsync(
            string host,
            string dnsServer,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // A random ID per query. ParseDnsAResponse rejects replies carrying any other ID.
            // Seeding from a new Guid keeps parallel queries from sharing a seed.
            var id = (ushort)new Random(Guid.NewGuid().GetHashCode()).Next(ushort.MaxValue);
            var query = BuildDnsQuery(host, id);

            using (var udp = new UdpClient())
            {
                // Connecting the UDP socket fixes its remote endpoint, so the socket only receives
                // datagrams from that server.
                udp.Connect(IPAddress.Parse(dnsServer), 53);
                await udp.SendAsync(query, query.Length).ConfigureAwait(false);

                var receiveTask = udp.ReceiveAsync();
                // If the caller cancels, the delay ends canceled, wins the race, and the method
                // returns null.
                var timeoutTask = Task.Delay(timeout, cancellationToken);
                var completedTask = await Task.WhenAny(receiveTask, timeoutTask).ConfigureAwait(false);
                if (completedTask != receiveTask)
                {
                    return null;
                }

                var response = await receiveTask.ConfigureAwait(false);
                return ParseDnsAResponse(response.Buffer, id);
            }
        }

        /// <summary>
        /// Builds the query: a 12-byte header with the ID in the first two bytes, high byte first,
        /// and a question count of one at bytes 4–5. The header is followed by one question.
        /// </summary>
        private static byte[] BuildDnsQuery(string host, ushort id)
        {
            var bytes = new List<byte>();
            bytes.Add((byte)(id >> 8));
            bytes.Add((byte)(id & 0xFF));
            bytes.Add(0x01);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x01);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);
            bytes.Add(0x00);

            // Each label is written as its ASCII length followed by its bytes, so
            // "api.example.net" becomes 3 api 7 example 3 net. Callers pass normalized keys, which
            // have no trailing dot.
            foreach (var label in host.Split('.'))
            {
                var labelBytes = Encoding.ASCII.GetBytes(label);
                bytes.Add((byte)labelBytes.Length);
                bytes.AddRange(labelBytes);
            }

            // A zero byte ends the name. The type and class after it are both one, the same pair
            // the parser accepts in answers.
            bytes.Add(0);
            bytes.Add(0x00);
            bytes.Add(0x01);
            bytes.Add(0x00);
            bytes.Add(0x01);
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads the first IPv4 address from a reply. It returns null on a short buffer, a
        /// mismatched ID, a truncated record or no matching answer.
        /// </summary>
        private static IPAddress ParseDnsAResponse(byte[] response, ushort expectedId)
        {
            if (response == null || response.Length < 12)
            {
                return null;
            }

            if (ReadUInt16(response, 0) != expectedId)
            {
                return null;
            }

            var questionCount = ReadUInt16(response, 4);
            var answerCount = ReadUInt16(response, 6);
            var offset = 12;

            // Each question is its name followed by four bytes of type and class.
            for (var i = 0; i < questionCount; i++)
            {
                SkipDnsName(response, ref offset);
                offset += 4;

                if (offset >= response.Length)
                {
                    return null;
                }
            }

            for (var i = 0; i < answerCount; i++)
            {
                // After the name, each answer has ten fixed bytes: type, class, four skipped
                // bytes, and the data length.
                SkipDnsName(response, ref offset);
                if (offset + 10 > response.Length)
                {
                    return null;
                }

                var type = ReadUInt16(response, offset);
                offset += 2;
                var dnsClass = ReadUInt16(response, offset);
                offset += 2;
                offset += 4;
                var dataLength = ReadUInt16(response, offset);
                offset += 2;

                if (offset + dataLength > response.Length)
                {
                    return null;
                }

                // The first answer with type and class of one and four data bytes is returned.
                // Other records, such as aliases, are skipped using their data length.
                if (type == 1 && dnsClass == 1 && dataLength == 4)
                {
                    return new IPAddress(new[]
                    {
                        response[offset],
                        response[offset + 1],
                        response[offset + 2],
                        response[offset + 3],
                    });
                }

                offset += dataLength;
            }

            return null;
        }

        /// <summary>
        /// Moves the offset past one encoded name. For example, the two bytes C0 0C form a
        /// compression pointer, and the offset advances by 2.
        /// </summary>
        private static void SkipDnsName(byte[] buffer, ref int offset)
        {
            while (offset < buffer.Length)
            {
                var length = buffer[offset++];
                if (length == 0)
                {
                    return;
                }

                // A length byte with both top bits set starts a two-byte pointer, which ends the
                // name.
                if ((length & 0xC0) == 0xC0)
                {
                    offset++;
                    return;
                }

                offset += length;
            }
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            // Big-endian read: bytes 0x12 and 0x34 give 0x1234.
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private sealed class DnsCacheEntry
        {
            public DnsCacheEntry(IPAddress address)
            {
                Address = address;
            }

            public IPAddress Address { get; }
        }

        /// <summary>
        /// Immutable copy of one request. SendAsync rebuilds a new message from it for every
        /// attempt.
        /// </summary>
        private sealed class RequestSnapshot
        {
            public HttpMethod Method { get; set; }
            public Uri RequestUri { get; set; }
            public Version Version { get; set; }
            public List<KeyValuePair<string, IEnumerable<string>>> Headers { get; set; }
            public byte[] ContentBytes { get; set; }
            public List<KeyValuePair<string, IEnumerable<string>>> ContentHeaders { get; set; }
        }

        /// <summary>
        /// StreamContent over a web response stream that also disposes the HttpWebResponse when the
        /// content is disposed.
        /// </summary>
        private sealed class WebResponseContent : StreamContent
        {
            private HttpWebResponse response;

            public WebResponseContent(HttpWebResponse response, Stream stream)
                : base(stream)
            {
                this.response = response;
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    // The exchange hands the response to only the first disposing call, so it is
                    // disposed once even when Dispose is called twice or from several threads.
                    var currentResponse = Interlocked.Exchange(ref response, null);
                    currentResponse?.Dispose();
                }
            }
        }
    }
}
