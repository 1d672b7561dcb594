/*
 * Fetches tunnel settings for the chosen game server from the node API and builds a
 * WireSockTunnelConfig from them. The target server comes from the first available of three
 * sources: an in-memory override set by SetActiveConnectionServer, the console route selection, or
 * the saved server. The response's "data" field is decrypted by CryptoHelper.DecryptData and
 * parsed as JSON. Its values are read leniently into WireguardConfigData. GetWiresockConfigAsync
 * then checks the required fields, resolves the endpoint and MTU, and normalizes the app list.
 * Failures are logged and returned as null, while caller cancellation is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelneVia.Page;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Security.Cryptography;
using static MelneVia.DorviRia.CryptoHelper;

namespace MelneVia.DorviRia
{
    class GetConfig
    {
        /// <summary>
        /// Holds the raw string values from the decrypted JSON. Nothing here is checked until
        /// GetWiresockConfigAsync.
        /// </summary>
        private sealed class WireguardConfigData
        {
            public string PresharedKey { get; set; }
            public string Address { get; set; }
            public string PrivateKey { get; set; }
            public string Endpoint { get; set; }
            public string PublicKey { get; set; }
            public string Dns { get; set; }
            public string AllowedIps { get; set; }
            public string AllowedApps { get; set; }
            public string DisallowedIps { get; set; }
            public string DisallowedApps { get; set; }
            public string Mtu { get; set; }
            /// <summary>
            /// Amnezia values are read under lower-case and capitalized keys; if they are missing
            /// at the top level, they are read from an "amnezia", "amneziawg" or "awg" sub-object.
            /// Each is passed on as null when blank.
            /// </summary>
            public string AmneziaJc { get; set; }
            public string AmneziaJmin { get; set; }
            public string AmneziaJmax { get; set; }
            public string AmneziaJd { get; set; }
            public string AmneziaId { get; set; }
            public string AmneziaIp { get; set; }
            public string AmneziaIb { get; set; }
            public string AmneziaS1 { get; set; }
            public string AmneziaS2 { get; set; }
            public string AmneziaS3 { get; set; }
            public string AmneziaS4 { get; set; }
            public string AmneziaH1 { get; set; }
            public string AmneziaH2 { get; set; }
            public string AmneziaH3 { get; set; }
            public string AmneziaH4 { get; set; }
        }

        /// <summary>
        /// Guards the override pair below, so a reader never sees the server from one call paired
        /// with the console flag from another.
        /// </summary>
        private static readonly object ActiveConfigServerSyncRoot = new object();
        /// <summary>
        /// Holds a private copy. Cloning on both set and read means callers can change their own
        /// object afterwards without changing what the next config request targets.
        /// </summary>
        private static SelectGameAndServerMenu.SelectedServerInfo activeConfigServerOverride;
        private static bool activeConfigServerOverrideIsConsole = false;

        public static void SetActiveConnectionServer(SelectGameAndServerMenu.SelectedServerInfo serverInfo, bool isConsole)
        {
            lock (ActiveConfigServerSyncRoot)
            {
                // Passing null clears the override, so the console route and saved server are used
                // again.
                activeConfigServerOverride = CloneServerInfo(serverInfo);
                activeConfigServerOverrideIsConsole = isConsole;
            }

            // Only a non-null target is logged, and the log reads the caller's object outside the
            // lock.
            if (serverInfo != null)
            {
                App.LogInfo(string.Format(
                    "Active config target set. Mode: {0}, AppId: {1}, NodeId: {2}, Server: {3}, Address: {4}",
                    isConsole ? "console" : "normal", serverInfo.AppId, serverInfo.NodeId, serverInfo.SelectedServerName, serverInfo.SelectedServerAddress));
            }
        }

        private static bool TryGetActiveConnectionServer(out SelectGameAndServerMenu.SelectedServerInfo serverInfo, out bool isConsole)
        {
            lock (ActiveConfigServerSyncRoot)
            {
                serverInfo = CloneServerInfo(activeConfigServerOverride);
                // The console flag is reported only together with a server, so a cleared override
                // never yields isConsole true.
                isConsole = activeConfigServerOverrideIsConsole && serverInfo != null;
                return serverInfo != null;
            }
        }

        private static SelectGameAndServerMenu.SelectedServerInfo CloneServerInfo(SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            if (serverInfo == null)
            {
                return null;
            }

            // Copies only these seven properties. Any other property of SelectedServerInfo comes
            // back with its default value.
            return new SelectGameAndServerMenu.SelectedServerInfo
            {
                AppId = serverInfo.AppId,
                NodeId = serverInfo.NodeId,
                SelectedGameName = serverInfo.SelectedGameName,
                SelectedServerName = serverInfo.SelectedServerName,
                SelectedServerCountry = serverInfo.SelectedServerCountry,
                SelectedServerAddress = serverInfo.SelectedServerAddress,
                SelectedGameImage = serverInfo.SelectedGameImage
            };
        }

        private static Task<WireguardConfigData> GetWireguardConfigAsync()
        {
            // Overload with no cancellation that resolves the active server itself.
            return GetWireguardConfigAsync(CancellationToken.None);
        }

        private static async Task<WireguardConfigData> GetWireguardConfigAsync(CancellationToken cancellationToken)
        {
            bool isConsoleConfig;
            // The server and its console flag come from one call, so both describe the same
            // selection.
            SelectGameAndServerMenu.SelectedServerInfo serverInfo = GetActiveConfigServerInfo(out isConsoleConfig);
            return await GetWireguardConfigAsync(serverInfo, isConsoleConfig, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<WireguardConfigData> GetWireguardConfigAsync(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo,
            bool isConsoleConfig,
            CancellationToken cancellationToken)
        {
            try
            {
                // With no server from any source, no request is made. The message tells which
                // selection path was empty.
                if (serverInfo == null)
                {
                    App.LogError(isConsoleConfig ? "Console route server information not found" : "Server information not found");
                    return null;
                }

                App.LogInfo(string.Format(
                    "Requesting {0} client config. AppId: {1}, NodeId: {2}, Server: {3}, Address: {4}",
                    isConsoleConfig ? "console" : "normal", serverInfo.AppId, serverInfo.NodeId, serverInfo.SelectedServerName, serverInfo.SelectedServerAddress));

                // Two limits apply. The linked token fires after 30 seconds or when the caller
                // cancels. GetClientConfigResponseAsync also passes its own 20-second timeout to
                // the API client.
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token))
                {
                    try
                    {
                        using (HttpResponseMessage response = await GetClientConfigResponseAsync(serverInfo, linkedCts.Token))
                        {

                            // 401 and 403 mean the saved session is no longer accepted. Logout is
                            // requested with MainPage.isLogoutConfirmationPending raised only for the duration of
                            // the callback, and no config is returned.
                            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                MainPage.isLogoutConfirmationPending = true;
                                MainPage.RequestLogout?.Invoke();
                                MainPage.isLogoutConfirmationPending = false;

                                return null;
                            }

                            if (response.IsSuccessStatusCode)
                            {
                                // Expected shape is {"data": "<Base64 of IV plus ciphertext>"}. A
                                // missing or empty "data" value, or a failed decryption, gives
                                // null. Malformed JSON throws into the outer catch, which logs to
                                // file and returns null.
                                string jsonResponseBody = await response.Content.ReadAsStringAsync();
                                JObject responseData = JObject.Parse(jsonResponseBody);

                                string encryptedData = responseData["data"]?.ToString();
                                if (string.IsNullOrEmpty(encryptedData))
                                {
                                    App.LogWarning("Encrypted data not found");
                                    return null;
                                }

                                string decryptedData = DecryptData(encryptedData);
                                if (string.IsNullOrEmpty(decryptedData))
                                {
                                    App.LogError("Error in data decryption");
                                    return null;
                                }

                                JObject configData = JObject.Parse(decryptedData);

                                WireguardConfigData config = new WireguardConfigData();
                                // Names are tried in order, so "private_key" is found when
                                // "privatekey" is absent, and DisallowedIps also accepts the
                                // "ignoredips" spellings. Nothing is validated here;
                                // GetWiresockConfigAsync checks the required fields.
                                config.PresharedKey = ReadString(configData, "presharedkey", "preshared_key");
                                config.Address = ReadString(configData, "address");
                                config.PrivateKey = ReadString(configData, "privatekey", "private_key");
                                config.Endpoint = ReadString(configData, "endpoint");
                                config.PublicKey = ReadString(configData, "publickey", "public_key");
                                config.Dns = ReadString(configData, "dns");
                                config.AllowedIps = ReadString(configData, "allowedips", "allowed_ips");
                                config.AllowedApps = ReadString(configData, "allowedapps", "allowed_apps");
                                config.DisallowedIps = ReadString(configData, "disallowedips", "disallowed_ips", "ignoredips", "ignored_ips");
                                config.DisallowedApps = ReadString(configData, "disallowedapps", "disallowed_apps");
                                config.Mtu = ReadString(configData, "mtu");
                                config.AmneziaJc = ReadString(configData, "jc", "Jc");
                                config.AmneziaJmin = ReadString(configData, "jmin", "Jmin");
                                config.AmneziaJmax = ReadString(configData, "jmax", "Jmax");
                                config.AmneziaJd = ReadString(configData, "jd", "Jd");
                                config.AmneziaId = ReadString(configData, "id", "Id");
                                config.AmneziaIp = ReadString(configData, "ip", "Ip");
                                config.AmneziaIb = ReadString(configData, "ib", "Ib");
                                config.AmneziaS1 = ReadString(configData, "s1", "S1");
                                config.AmneziaS2 = ReadString(configData, "s2", "S2");
                                config.AmneziaS3 = ReadString(configData, "s3", "S3");
                                config.AmneziaS4 = ReadString(configData, "s4", "S4");
                                config.AmneziaH1 = ReadString(configData, "h1", "H1");
                                config.AmneziaH2 = ReadString(configData, "h2", "H2");
                                config.AmneziaH3 = ReadString(configData, "h3", "H3");
                                config.AmneziaH4 = ReadString(configData, "h4", "H4");

                                return config;
                            }
                            else
                            {
                                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                                {
                                    MainPage.isLogoutConfirmationPending = true;
                                    MainPage.RequestLogout?.Invoke();
                                    MainPage.isLogoutConfirmationPending = false;

                                    return null;
                                }

                                // Transient codes only change the log level to a warning. Both
                                // branches return null, with no retry here.
                                if (IsTransientApiStatusCode(response.StatusCode))
                                {
                                    App.LogWarning(string.Format("Transient API response while fetching config: {0} {1}", (int)response.StatusCode, response.StatusCode));
                                }
                                else
                                {
                                    App.LogError(string.Format("Api request error: {0}", response.StatusCode));
                                }

                                return null;
                            }
                        }
                    }
                    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        App.LogWarning("Api request timed out");
                        return null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown before the general catch, so callers can tell cancellation apart from a
                // failed fetch, which is logged and returns null.
                throw;
            }
            catch (Exception ex)
            {
                App.LogErrorToFile(ex);
                return null;
            }
        }

        /// <summary>
        /// isConsoleConfig is true only for a console route server, or for an override set with
        /// isConsole true.
        /// </summary>
        private static SelectGameAndServerMenu.SelectedServerInfo GetActiveConfigServerInfo(out bool isConsoleConfig)
        {
            SelectGameAndServerMenu.SelectedServerInfo activeServer;
            bool activeServerIsConsole;
            if (TryGetActiveConnectionServer(out activeServer, out activeServerIsConsole))
            {
                isConsoleConfig = activeServerIsConsole;
                return activeServer;
            }

            SelectGameAndServerMenu.SelectedServerInfo consoleServer = ConsoleRouteSettings.GetSelectedServer();
            // When console routing is enabled but no console server is selected, the saved server
            // is used and the flag stays false.
            isConsoleConfig = ConsoleRouteSettings.IsEnabled && consoleServer != null;
            if (isConsoleConfig)
            {
                return consoleServer;
            }

            return SecureServerStorage.LoadSelectedServer();
        }

        private static async Task<HttpResponseMessage> GetClientConfigResponseAsync(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo,
            CancellationToken cancellationToken)
        {
            string appId = serverInfo.AppId.ToString();
            string nodeId = serverInfo.NodeId.ToString();
            // Trailing slashes are trimmed, so a base URL ending in "/" still gets exactly one
            // slash before "api/client".
            string apiUrl = Config.NodeBaseUrl.TrimEnd('/') + "/api/client";

            // App-ID and Node-ID name the target server, and the two no-cache headers ask
            // intermediaries not to answer from a cache. The POST itself carries no body.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "App-ID", appId },
                { "Node-ID", nodeId },
                { "Cache-Control", "no-cache" },
                { "Pragma", "no-cache" }
            };

            // The response is returned undisposed. The caller's using block disposes it.
            return await DorviRiaApiClient.SendAuthorizedWithSavedTokenRenewAsync(
                HttpMethod.Post,
                apiUrl,
                null,
                TimeSpan.FromSeconds(20),
                cancellationToken,
                headers).ConfigureAwait(false);
        }

        public static Task<WireSockTunnelConfig> GetWiresockConfigAsync()
        {
            // Overload with no cancellation.
            return GetWiresockConfigAsync(CancellationToken.None);
        }

        public static async Task<WireSockTunnelConfig> GetWiresockConfigAsync(CancellationToken cancellationToken)
        {
            try
            {
                bool isConsoleMode;
                SelectGameAndServerMenu.SelectedServerInfo configServer = GetActiveConfigServerInfo(out isConsoleMode);
                // The server is resolved here, not through the parameterless
                // GetWireguardConfigAsync, so that isConsoleMode is known for the AllowedApps
                // check below.
                WireguardConfigData configData = await GetWireguardConfigAsync(configServer, isConsoleMode, cancellationToken);
                if (configData == null)
                {
                    return null;
                }

                // These five values are required. DNS, preshared key, MTU, the excluded lists and
                // the Amnezia values are optional.
                if (string.IsNullOrEmpty(configData.Address) ||
                    string.IsNullOrEmpty(configData.PrivateKey) ||
                    string.IsNullOrEmpty(configData.Endpoint) ||
                    string.IsNullOrEmpty(configData.PublicKey) ||
                    string.IsNullOrEmpty(configData.AllowedIps))
                {
                    App.LogError("Required config values are empty");
                    return null;
                }

                // The API endpoint goes through AppDnsFallback. A blank result keeps the original
                // string.
                string endpoint = await ResolveWireSockEndpointAsync(configData.Endpoint, cancellationToken).ConfigureAwait(false);
                string mtu;
                string mtuSource;
                string rawApiMtu;
                // MtuResolver gets the raw API MTU and the resolved endpoint, and reports which
                // source it used. The log shows "<empty>" when the API sent none.
                mtu = MtuResolver.Resolve(configData.Mtu, endpoint, out mtuSource, out rawApiMtu);
                string rawApiMtuForLog = string.IsNullOrWhiteSpace(rawApiMtu) ? "<empty>" : rawApiMtu;
                App.LogInfo("MTU resolved: " + mtu + ", source: " + mtuSource + ", rawApiMtu: " + rawApiMtuForLog);

                string normalizedAllowedApps = NormalizeSelectedAllowedApps(configData.AllowedApps);
                // An app list that normalizes to nothing ends the call with null, so no tunnel is
                // built without an app list.
                if (string.IsNullOrWhiteSpace(normalizedAllowedApps))
                {
                    App.LogError(isConsoleMode
                        ? "AllowedApps is empty for console mode. Connection blocked because hotspot traffic cannot be routed safely."
                        : "AllowedApps is empty. Connection blocked to prevent full-system routing.");
                    return null;
                }

                // Blank optional values become null through NullIfEmpty. PersistentKeepalive is
                // fixed at 5, and UseVirtualAdapter follows WiresockLacSettings.IsEnabled at the
                // moment this object is built.
                return new WireSockTunnelConfig
                {
                    ConfigName = "DorviRia",
                    PrivateKey = configData.PrivateKey,
                    Address = configData.Address,
                    Dns = NullIfEmpty(configData.Dns),
                    Mtu = mtu,
                    PublicKey = configData.PublicKey,
                    PresharedKey = NullIfEmpty(configData.PresharedKey),
                    AllowedIps = configData.AllowedIps,
                    Endpoint = endpoint,
                    PersistentKeepalive = 5,
                    UseVirtualAdapter = WiresockLacSettings.IsEnabled,
                    AllowedApps = normalizedAllowedApps,
                    DisallowedIps = NullIfEmpty(configData.DisallowedIps),
                    DisallowedApps = NullIfEmpty(configData.DisallowedApps),
                    AmneziaJc = NullIfEmpty(configData.AmneziaJc),
                    AmneziaJmin = NullIfEmpty(configData.AmneziaJmin),
                    AmneziaJmax = NullIfEmpty(configData.AmneziaJmax),
                    AmneziaJd = NullIfEmpty(configData.AmneziaJd),
                    AmneziaId = NullIfEmpty(configData.AmneziaId),
                    AmneziaIp = NullIfEmpty(configData.AmneziaIp),
                    AmneziaIb = NullIfEmpty(configData.AmneziaIb),
                    AmneziaS1 = NullIfEmpty(configData.AmneziaS1),
                    AmneziaS2 = NullIfEmpty(configData.AmneziaS2),
                    AmneziaS3 = NullIfEmpty(configData.AmneziaS3),
                    AmneziaS4 = NullIfEmpty(configData.AmneziaS4),
                    AmneziaH1 = NullIfEmpty(configData.AmneziaH1),
                    AmneziaH2 = NullIfEmpty(configData.AmneziaH2),
                    AmneziaH3 = NullIfEmpty(configData.AmneziaH3),
                    AmneziaH4 = NullIfEmpty(configData.AmneziaH4)
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                App.LogErrorToFile(ex);
                return null;
            }
        }

        private static async Task<string> ResolveWireSockEndpointAsync(string endpoint, CancellationToken cancellationToken)
        {
            string bootstrapEndpoint = await AppDnsFallback.ResolveEndpointForAppAsync(endpoint, cancellationToken).ConfigureAwait(false);
            // A blank resolution result keeps the endpoint exactly as the API sent it.
            return string.IsNullOrWhiteSpace(bootstrapEndpoint) ? endpoint : bootstrapEndpoint;
        }

        private static bool IsTransientApiStatusCode(HttpStatusCode statusCode)
        {
            int numericStatusCode = (int)statusCode;
            // Covers 408, 425, 429, 500, 502, 503 and 504. It only chooses warning over error
            // logging.
            return statusCode == HttpStatusCode.RequestTimeout ||
                   numericStatusCode == 408 ||
                   numericStatusCode == 425 ||
                   numericStatusCode == 429 ||
                   numericStatusCode == 500 ||
                   numericStatusCode == 502 ||
                   numericStatusCode == 503 ||
                   numericStatusCode == 504;
        }

        private static string ReadString(JObject json, params string[] names)
        {
            if (json == null || names == null)
            {
                return null;
            }

            // The top-level object is searched first, then the "amnezia", "amneziawg" and "awg"
            // sub-objects in that order, and the first non-blank value wins. If every source is
            // blank, the top-level result is returned, which may be an empty string or null.
            string value = ReadStringFromObject(json, names);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            string[] wrapperNames = new string[] { "amnezia", "amneziawg", "awg" };
            foreach (string wrapperName in wrapperNames)
            {
                JObject wrapper = json[wrapperName] as JObject;
                if (wrapper == null)
                {
                    continue;
                }

                string wrapperValue = ReadStringFromObject(wrapper, names);
                if (!string.IsNullOrWhiteSpace(wrapperValue))
                {
                    return wrapperValue;
                }
            }

            return value;
        }

        private static string ReadStringFromObject(JObject json, params string[] names)
        {
            if (json == null || names == null)
            {
                return null;
            }

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // For each name, an exact-case key is tried before a case-insensitive scan. The
                // first match ends the search even when its value is empty. Non-string tokens go
                // through ToString, so a numeric mtu of 1420 becomes "1420".
                JToken token = json[name];
                if (token != null)
                {
                    return token.ToString();
                }

                foreach (JProperty property in json.Properties())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value?.ToString();
                    }
                }
            }

            return null;
        }

        private static string NullIfEmpty(string value)
        {
            // Whitespace-only counts as empty.
            return !string.IsNullOrWhiteSpace(value) ? value : null;
        }

        private static string NormalizeSelectedAllowedApps(string allowedApps)
        {
            List<string> normalizedEntries = new List<string>();
            HashSet<string> seenEntryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(allowedApps))
            {
                // Example: game.exe; C:\Games\game.exe, "tool.exe" yields "game.exe, tool.exe",
                // because the second entry has the same file-name key as the first.
                string[] entries = allowedApps.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string entry in entries)
                {
                    AddAppListEntry(entry, normalizedEntries, seenEntryKeys);
                }
            }

            // Entries are joined with ", " in first-seen order. No entries gives null rather than
            // an empty string.
            return normalizedEntries.Count > 0 ? string.Join(", ", normalizedEntries) : null;
        }

        private static void AddAppListEntry(string entry, List<string> entries, HashSet<string> entryKeys)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                return;
            }

            // Whitespace is trimmed before quotes, so a quoted path with surrounding spaces is
            // unwrapped. The first spelling of a duplicate is the one kept.
            string normalizedEntry = entry.Trim().Trim('"');
            if (normalizedEntry.Length == 0)
            {
                return;
            }

            string entryKey = NormalizeAppListEntryKey(normalizedEntry);
            if (!entryKeys.Add(entryKey))
            {
                return;
            }

            entries.Add(normalizedEntry);
        }

        private static string NormalizeAppListEntryKey(string entry)
        {
            try
            {
                // Duplicates are matched by file name only, case-insensitively through the HashSet
                // comparer, so the same executable name in two folders is kept once. If
                // GetFileName throws or returns nothing, the whole trimmed entry is the key.
                string fileName = Path.GetFileName(entry);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return fileName.Trim();
                }
            }
            catch (Exception exception)
            {
                App.LogIgnoredException("Failed to normalize WireSock app list entry", exception);
            }

            return entry.Trim();
        }
    }
}
