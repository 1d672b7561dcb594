/*
 * Drives a WPF page for routing a game console through the Windows Mobile Hotspot: it watches
 * whether the hotspot adapter is up, shows route status, and lets the user pick a console server
 * to connect to. Hotspot state is polled on a timer while the control is loaded, and the same
 * refresh updates the connect and disconnect buttons from the local route flags and the shared
 * ConnectionSession. Server data comes from the tunnel apps API. Only apps named "Console" are
 * kept, their nodes are flattened into one sorted, de-duplicated list, and DNS for them is warmed
 * in the background. Latency is measured on demand, one server at a time, and each result is
 * marshalled back to the UI thread. Picking a server saves it through ConsoleRouteSettings and
 * raises ConnectRouteRequested; the actual connect, disconnect and close are left to whoever
 * handles the public events.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelneVia.Page;
using MelneVia.DorviRia;

namespace MelneVia
{
    public partial class ConsoleRouteMenu : UserControl
    {
        /// <summary>
        /// JSON shape of one app from the tunnel apps endpoint; Nodes may be null or empty, and
        /// such apps are dropped before any server is built.
        /// </summary>
        private sealed class ApiGame
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Icon { get; set; }
            [JsonProperty("is_general")] public bool IsGeneral { get; set; }
            public List<ApiNode> Nodes { get; set; }
        }

        /// <summary>
        /// JSON shape of one server node under an app.
        /// </summary>
        private sealed class ApiNode
        {
            public int Id { get; set; }
            /// <summary>
            /// Write-only alias: a positive "node_id" overwrites Id, while zero or a negative value
            /// leaves the Id read from "id" as it was.
            /// </summary>
            [JsonProperty("node_id")]
            public int NodeId
            {
                set
                {
                    if (value > 0)
                    {
                        Id = value;
                    }
                }
            }
            /// <summary>
            /// Used as the app id only when the parent app's own Id is not positive.
            /// </summary>
            [JsonProperty("app_id")]
            public int AppId { get; set; }
            public string Name { get; set; }
            public string Country { get; set; }
            public string Address { get; set; }
        }

        /// <summary>
        /// Row model bound to the server list; only PingDisplay and PingBrush raise change
        /// notifications, because they are the only values updated after the row is shown.
        /// </summary>
        private sealed class ConsoleServer : INotifyPropertyChanged
        {
            public int AppId { get; set; }
            public int NodeId { get; set; }
            public string Name { get; set; }
            public string AppName { get; set; }
            public string AppImage { get; set; }
            public string Country { get; set; }
            public string Address { get; set; }
            /// <summary>
            /// "..." is the placeholder shown until a measurement finishes.
            /// </summary>
            private string pingDisplay = "...";
            public string PingDisplay
            {
                get => pingDisplay;
                set
                {
                    pingDisplay = value;
                    OnPropertyChanged(nameof(PingDisplay));
                }
            }
            /// <summary>
            /// The default brush is a frozen static, so every row can share it.
            /// </summary>
            private Brush pingBrush = ServerPingDefaultBrush;
            public Brush PingBrush
            {
                get => pingBrush;
                set
                {
                    // Skips the notification when the same frozen brush instance is assigned
                    // again; PingDisplay has no such check and always notifies.
                    if (Equals(pingBrush, value)) return;
                    pingBrush = value;
                    OnPropertyChanged(nameof(PingBrush));
                }
            }
            public void ResetPing()
            {
                PingDisplay = "...";
                PingBrush = ServerPingDefaultBrush;
            }
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Polls hotspot state every 2 seconds, but only between Loaded and Unloaded.
        /// </summary>
        private readonly DispatcherTimer hotspotRefreshTimer;
        private const string FallbackImageUri = "pack://application:,,,/Logo.ico";
        /// <summary>
        /// Per-server ICMP timeout; a reply that takes longer counts as a failure and shows "-1".
        /// </summary>
        private const int ServerPingTimeoutMs = 2200;
        /// <summary>
        /// Upper bound for one DNS lookup in ResolveServerPingHostAsync, whether it runs during
        /// warm-up or during a ping.
        /// </summary>
        private const int ServerDnsResolveTimeoutMs = 8000;
        /// <summary>
        /// With a single attempt the retry delay inside MeasureServerPingAsync is never reached.
        /// </summary>
        private const int ServerPingAttempts = 1;
        /// <summary>
        /// Caps how many DNS warm-up lookups run at the same time.
        /// </summary>
        private const int MaxConcurrentDnsWarmups = 2;
        /// <summary>
        /// Compared as an exact string against each interface's IPv4 unicast addresses to decide
        /// whether the hotspot is on.
        /// </summary>
        private const string WindowsHotspotIpv4Address = "192.168.137.1";
        /// <summary>
        /// Matched case-insensitively after trimming, against each API app name.
        /// </summary>
        private const string ConsoleApiGameName = "Console";
        private const string ConsoleDisplayName = "کنسول";
        /// <summary>
        /// These four brushes are frozen so that ping updates coming from thread-pool continuations
        /// can hand them to the UI thread.
        /// </summary>
        private static readonly Brush ServerPingDefaultBrush = CreateFrozenBrush("#A7ACCA");
        private static readonly Brush ServerPingGoodBrush = CreateFrozenBrush("#38FC7F");
        private static readonly Brush ServerPingMediumBrush = CreateFrozenBrush("#FFC857");
        private static readonly Brush ServerPingHighBrush = CreateFrozenBrush("#FF6B6B");
        /// <summary>
        /// Only these codes map to bundled flag images; any other country value gets the fallback
        /// image.
        /// </summary>
        private static readonly HashSet<string> KnownCountryImageCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bh",
            "de",
            "ir",
            "it",
            "nl",
            "om",
            "ru",
            "se",
            "sg",
            "tr",
            "uae",
            "am"
        };
        private readonly Brush activeTextBrush = CreateFrozenBrush("#46D66D");
        private readonly Brush inactiveTextBrush = CreateFrozenBrush("#FF6E7C");
        private readonly Brush mutedTextBrush = CreateFrozenBrush("#BFC5F7");
        /// <summary>
        /// Bound to the list view in the constructor; it must only be changed on the UI thread.
        /// </summary>
        private readonly ObservableCollection<ConsoleServer> consoleServers = new ObservableCollection<ConsoleServer>();
        /// <summary>
        /// True only after a load that produced at least one server; callers check it together with
        /// Count before reusing the list.
        /// </summary>
        private bool consoleServersLoaded;
        /// <summary>
        /// Second guard against overlapping loads, in addition to reusing consoleServersLoadTask.
        /// </summary>
        private bool isLoadingConsoleServers;
        private bool isMeasuringServerPings;
        /// <summary>
        /// Reset on every reload, so each new server list gets its own warm-up pass.
        /// </summary>
        private bool serverDnsWarmupDone;
        private Task consoleServersLoadTask;
        private Task serverDnsWarmupTask;
        /// <summary>
        /// Local view of the route, pushed in through RefreshRouteState and set directly when a
        /// server is picked.
        /// </summary>
        private bool routeIsConnected;
        private bool routeIsConnecting;
        /// <summary>
        /// Keeps the "hotspot off while in console mode" warning to one log entry for each period
        /// the hotspot stays off.
        /// </summary>
        private bool hotspotOffWarningLogged;

        /// <summary>
        /// Wires the list source and the timer, then calls RefreshRouteState(false, false) so the
        /// labels and buttons are set before the first Loaded.
        /// </summary>
        public ConsoleRouteMenu()
        {
            InitializeComponent();
            ConsoleServerListView.ItemsSource = consoleServers;

            hotspotRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            hotspotRefreshTimer.Tick += HotspotRefreshTimer_Tick;

            Loaded += ConsoleRouteMenu_Loaded;
            Unloaded += ConsoleRouteMenu_Unloaded;
            RefreshRouteState(false, false);
        }

        /// <summary>
        /// Raised by Back_Click when no server panel is open.
        /// </summary>
        public event Action MenuClosed;
        public event Action ConnectRouteRequested;
        public event Action DisconnectRouteRequested;

        /// <summary>
        /// Entry point for the host to report route progress. Connecting is forced to false
        /// whenever connected is true, so the two flags are never both set. Any failure while
        /// updating the labels is logged rather than thrown to the caller.
        /// </summary>
        public void RefreshRouteState(bool isConnected, bool isConnecting)
        {
            try
            {
                routeIsConnected = isConnected;
                routeIsConnecting = isConnecting && !isConnected;
                UpdateConnectRouteButtonText();
                UpdateRouteStatusText();
                RefreshHotspotState();
            }
            catch (Exception ex)
            {
                App.LogError("Console route state refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses a "#RRGGBB" string and freezes the brush, which makes it read-only and usable
        /// from any thread.
        /// </summary>
        private static Brush CreateFrozenBrush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        private static bool IsConsoleApiGame(ApiGame game)
        {
            return game != null &&
                   !string.IsNullOrWhiteSpace(game.Name) &&
                   string.Equals(game.Name.Trim(), ConsoleApiGameName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a materialised list, so later code can check Count and loop over it without
        /// re-running the filter.
        /// </summary>
        private static List<ApiGame> GetConsoleSourceApps(IEnumerable<ApiGame> apiGames)
        {
            return apiGames
                .Where(game => IsConsoleApiGame(game) && game.Nodes != null && game.Nodes.Count > 0)
                .ToList();
        }

        /// <summary>
        /// Uses the trimmed API name and falls back to ConsoleDisplayName when the name is blank.
        /// </summary>
        private static string BuildConsoleAppName(ApiGame app)
        {
            string appName = (app?.Name ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(appName)
                ? appName
                : ConsoleDisplayName;
        }

        private static string BuildConsoleAppImage(ApiGame app)
        {
            return BuildGameImageUri(app?.Icon);
        }

        /// <summary>
        /// Refreshes state at once, starts the 2-second poll, and in the background retries
        /// detection for a short while so a hotspot that is still coming up also triggers a server
        /// load.
        /// </summary>
        private void ConsoleRouteMenu_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshHotspotState();
            hotspotRefreshTimer.Start();
            App.SafeFireAndForget(RefreshInitialHotspotStateAsync(), "Console route initial hotspot refresh failed");
        }

        /// <summary>
        /// Makes up to 4 checks, waiting 300 ms after the first and 700 ms after each later one
        /// (2.4 s in all when the hotspot never appears). The first check that finds the hotspot
        /// loads the server list and stops.
        /// </summary>
        private async Task RefreshInitialHotspotStateAsync()
        {
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                RefreshHotspotState();
                if (IsWindowsHotspotEnabled())
                {
                    App.LogInfo($"Windows Hotspot detected on console page. Attempt: {attempt}");
                    await EnsureConsoleServersLoadedAsync();
                    return;
                }

                await Task.Delay(attempt == 1 ? 300 : 700);
            }
        }

        /// <summary>
        /// Stops polling while the control is off screen; Loaded starts the timer again.
        /// </summary>
        private void ConsoleRouteMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            hotspotRefreshTimer.Stop();
        }

        private void HotspotRefreshTimer_Tick(object sender, EventArgs e)
        {
            RefreshHotspotState();
        }

        /// <summary>
        /// The label is chosen in this order: connected in console mode, connecting in console
        /// mode, a server already saved in ConsoleRouteSettings, and otherwise the default connect
        /// label.
        /// </summary>
        private void UpdateConnectRouteButtonText()
        {
            if (ConnectionSession.IsConsoleMode && routeIsConnected)
            {
                ConnectRouteButtonText.Text = "تغییر سرور";
                return;
            }

            if (ConnectionSession.IsConsoleMode && routeIsConnecting)
            {
                ConnectRouteButtonText.Text = "در حال اتصال...";
                return;
            }

            if (ConsoleRouteSettings.GetSelectedServer() != null)
            {
                ConnectRouteButtonText.Text = "تغییر سرور";
                return;
            }

            ConnectRouteButtonText.Text = "اتصال کنسول";
        }

        /// <summary>
        /// Takes one session snapshot so every flag in the condition comes from the same moment.
        /// The button is enabled only in console mode and only while some connection activity
        /// exists.
        /// </summary>
        private void UpdateDisconnectRouteButtonState()
        {
            var session = ConnectionSession.Snapshot();
            bool enabled = session.IsConsoleMode &&
                           (routeIsConnected || routeIsConnecting || session.IsTransportRunning || session.IsBusy || session.IsConnected);
            DisconnectRouteButton.IsEnabled = enabled;
            // 0.62 is the dimmed opacity used for disabled buttons on this page.
            DisconnectRouteButton.Opacity = enabled ? 1.0 : 0.62;
            DisconnectRouteButton.Cursor = enabled ? Cursors.Hand : Cursors.Arrow;
        }

        /// <summary>
        /// The status is chosen in this order: connected, connecting, console mode idle, and
        /// console mode off, each with its own text and brush.
        /// </summary>
        private void UpdateRouteStatusText()
        {
            if (ConnectionSession.IsConsoleMode && routeIsConnected)
            {
                StatusText.Text = "وضعیت: کنسول متصل است";
                StatusText.Foreground = activeTextBrush;
                return;
            }

            if (ConnectionSession.IsConsoleMode && routeIsConnecting)
            {
                StatusText.Text = "وضعیت: در حال اتصال کنسول...";
                StatusText.Foreground = mutedTextBrush;
                return;
            }

            if (ConnectionSession.IsConsoleMode)
            {
                StatusText.Text = "وضعیت: کنسول آماده اتصال است";
                StatusText.Foreground = mutedTextBrush;
                return;
            }

            StatusText.Text = "وضعیت: حالت کنسول خاموش است";
            StatusText.Foreground = inactiveTextBrush;
        }

        /// <summary>
        /// Runs on every timer tick and after most user actions. It recomputes the hotspot label,
        /// the connect and disconnect buttons, and the status text from the current hotspot state.
        /// </summary>
        private void RefreshHotspotState()
        {
            bool isEnabled = IsWindowsHotspotEnabled();
            HotspotStateText.Text = isEnabled ? "روشن" : "خاموش";
            HotspotStateText.Foreground = isEnabled ? activeTextBrush : inactiveTextBrush;

            if (isEnabled)
            {
                // Re-arms the one-time warning so the next time the hotspot goes off it is logged
                // again.
                hotspotOffWarningLogged = false;
            }

            // Connecting stays blocked while a connect is already in progress, even when the
            // hotspot is on.
            bool canConnect = isEnabled && !routeIsConnecting;
            ConnectRouteButton.IsEnabled = canConnect;
            ConnectRouteButton.Opacity = canConnect ? 1.0 : 0.62;
            ConnectRouteButton.Cursor = canConnect ? Cursors.Hand : Cursors.Arrow;

            // The "turn the hotspot on" label replaces the normal label only outside console mode;
            // inside console mode the route label is kept.
            if (!isEnabled && !ConnectionSession.IsConsoleMode)
            {
                ConnectRouteButtonText.Text = "اول هات‌اسپات را روشن کن";
            }
            else
            {
                UpdateConnectRouteButtonText();
            }

            UpdateDisconnectRouteButtonState();
            UpdateRouteStatusText();

            // Only logs; the route is not disconnected when the hotspot goes off.
            if (!isEnabled && ConnectionSession.IsConsoleMode && !hotspotOffWarningLogged)
            {
                hotspotOffWarningLogged = true;
                App.LogWarning("Console route hotspot turned off while connected. Automatic disconnect is disabled.");
            }
        }

        private void ShowServerSelectionPanel()
        {
            App.SafeFireAndForget(ShowServerSelectionPanelAsync(), "Console server selection panel failed");
        }

        /// <summary>
        /// Clearing the selection lets the user pick the same server again, because
        /// SelectionChanged only fires when the selected item actually changes.
        /// </summary>
        private async Task ShowServerSelectionPanelAsync()
        {
            ServerSelectionPanel.Visibility = Visibility.Visible;
            ConsoleServerListView.SelectedItem = null;

            if (!consoleServersLoaded || consoleServers.Count == 0)
            {
                await EnsureConsoleServersLoadedAsync();
            }
        }

        /// <summary>
        /// Completes at once when a non-empty list is already loaded. Otherwise every caller shares
        /// the one load that is in flight, and a new load starts only when none is running.
        /// </summary>
        private Task EnsureConsoleServersLoadedAsync()
        {
            if (consoleServersLoaded && consoleServers.Count > 0)
            {
                return Task.CompletedTask;
            }

            if (consoleServersLoadTask == null || consoleServersLoadTask.IsCompleted)
            {
                consoleServersLoadTask = LoadConsoleServersAsync();
            }

            return consoleServersLoadTask;
        }

        private void HideServerSelectionPanel()
        {
            ServerSelectionPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fetches the app list, keeps the console apps, and rebuilds consoleServers. While it runs
        /// the ping button is disabled and shows a progress label. On success it starts DNS
        /// warm-up; on a null result, no console apps, no servers or an exception, the button shows
        /// a retry label instead.
        /// </summary>
        private async Task LoadConsoleServersAsync()
        {
            if (isLoadingConsoleServers)
            {
                return;
            }

            isLoadingConsoleServers = true;
            consoleServersLoaded = false;
            serverDnsWarmupDone = false;
            PingConsoleServersButton.IsEnabled = false;
            PingConsoleServersButton.Opacity = 0.7;
            PingConsoleServersButtonText.Text = "...در حال دریافت سرورها";

            try
            {
                var apiGames = await GetApiGamesWithRetryAsync();
                // The old list is cleared only after the fetch succeeds, so an exception from the
                // fetch leaves the previous rows on screen.
                consoleServers.Clear();

                // Null here means the request got 401 or 403 and a logout was already requested.
                if (apiGames == null)
                {
                    PingConsoleServersButtonText.Text = "تلاش دوباره برای دریافت سرورها";
                    return;
                }

                var consoleApps = GetConsoleSourceApps(apiGames);
                if (consoleApps.Count == 0)
                {
                    PingConsoleServersButtonText.Text = "سروری دریافت نشد؛ دوباره تلاش کنید";
                    App.LogWarning("Console app was not found in API response");
                }
                else
                {
                    // Case-insensitive keys: for example, two nodes named "Frankfurt" at the same
                    // address, even under different console apps, produce one row, and the first
                    // one seen is kept.
                    var seenServerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var servers = new List<ConsoleServer>();

                    foreach (var app in consoleApps)
                    {
                        string appName = BuildConsoleAppName(app);
                        string appImage = BuildConsoleAppImage(app);
                        foreach (var node in app.Nodes ?? Enumerable.Empty<ApiNode>())
                        {
                            string serverName = (node.Name ?? string.Empty).Trim();
                            if (string.IsNullOrWhiteSpace(serverName))
                            {
                                // A blank name becomes "Node" plus the id, for example "Node 12".
                                serverName = $"Node {node.Id}";
                            }

                            string serverAddress = (node.Address ?? string.Empty).Trim();
                            // When the address is blank the name alone is the key, so two
                            // unnamed-address nodes with the same name also collapse into one row.
                            string serverKey = string.IsNullOrWhiteSpace(serverAddress)
                                ? serverName
                                : serverName + "|" + serverAddress;
                            if (!seenServerKeys.Add(serverKey))
                            {
                                continue;
                            }

                            // The app's own id wins when it is positive; otherwise the node's
                            // app_id is used.
                            int appId = app.Id > 0 ? app.Id : node.AppId;
                            servers.Add(new ConsoleServer
                            {
                                AppId = appId,
                                NodeId = node.Id,
                                Name = serverName,
                                AppName = appName,
                                AppImage = appImage,
                                Address = serverAddress,
                                Country = BuildCountryImageUri(node.Country)
                            });
                        }
                    }

                    // Rows are sorted by name, case-insensitively, before they are added, so the
                    // list fills in its final order.
                    foreach (var server in servers.OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        consoleServers.Add(server);
                    }

                    consoleServersLoaded = consoleServers.Count > 0;
                    App.LogInfo($"Console route servers loaded. Count: {consoleServers.Count}");
                    if (consoleServersLoaded)
                    {
                        // DNS warm-up runs in the background; the return still passes through
                        // finally, which re-enables the button.
                        App.SafeFireAndForget(EnsureServerDnsWarmupAsync(), "Console server DNS warmup failed");
                        return;
                    }

                    PingConsoleServersButtonText.Text = "سروری دریافت نشد؛ دوباره تلاش کنید";
                }
            }
            catch (Exception ex)
            {
                App.LogError("Console route servers load failed: " + ex.Message);
                PingConsoleServersButtonText.Text = "تلاش دوباره برای دریافت سرورها";
            }
            finally
            {
                isLoadingConsoleServers = false;
                PingConsoleServersButton.IsEnabled = true;
                PingConsoleServersButton.Opacity = 1.0;
                // The ready label is set only when a measurement isn't running, so it does not
                // overwrite the progress text of an active ping.
                if (consoleServersLoaded && !isMeasuringServerPings)
                {
                    PingConsoleServersButtonText.Text = "دریافت پینگ سرورها";
                }
            }
        }

        /// <summary>
        /// Up to two attempts, 600 ms apart. A null result, which a 401 or 403 gives after
        /// requesting logout, is returned without a second attempt. An exception from either
        /// attempt is rethrown when neither attempt returned a list.
        /// </summary>
        private static async Task<List<ApiGame>> GetApiGamesWithRetryAsync()
        {
            Exception lastException = null;

            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    return await GetApiGamesAsync();
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    App.LogWarning($"Console server list load attempt {attempt}/2 failed: {ex.Message}");
                }

                if (attempt < 2)
                {
                    await Task.Delay(600);
                }
            }

            if (lastException != null)
            {
                throw lastException;
            }

            return null;
        }

        private static async Task<List<ApiGame>> GetApiGamesAsync()
        {
            // Calls the tunnel apps endpoint with the saved token, which the client may renew, and
            // a 20-second timeout. Disposing the response also disposes its content.
            using (var response = await DorviRiaApiClient.GetWithSavedTokenRenewAsync(Config.ApiBaseUrl + "/api/tunnel/apps/", TimeSpan.FromSeconds(20)))
            {
                // An unauthorized or forbidden reply requests logout and yields null instead of
                // throwing. isLogoutConfirmationPending is set only for the duration of that call.
                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    MainPage.isLogoutConfirmationPending = true;
                    MainPage.RequestLogout?.Invoke();
                    MainPage.isLogoutConfirmationPending = false;
                    return null;
                }

                // Any other non-success status throws here and counts as a failed attempt in
                // GetApiGamesWithRetryAsync.
                response.EnsureSuccessStatusCode();

                string responseText = await response.Content.ReadAsStringAsync();
                // Passes the raw JSON to the app-wide DNS fallback in the background before it is
                // deserialized here.
                App.SafeFireAndForget(AppDnsFallback.WarmupDomainsFromJsonAsync(responseText), "Console app DNS warmup failed");
                return JsonConvert.DeserializeObject<List<ApiGame>>(responseText);
            }
        }

        /// <summary>
        /// Absolute icon URIs are returned as they are. A relative path is joined to the API base
        /// with exactly one slash, so a base ending in "/" and an icon starting with "/" do not
        /// produce "//". Blank icons, or a join that is still not a valid absolute URI, give the
        /// packaged logo.
        /// </summary>
        private static string BuildGameImageUri(string icon)
        {
            if (string.IsNullOrWhiteSpace(icon))
            {
                return FallbackImageUri;
            }

            string rawIcon = icon.Trim();
            if (Uri.TryCreate(rawIcon, UriKind.Absolute, out _))
            {
                return rawIcon;
            }

            string baseUrl = Config.ApiBaseUrl.TrimEnd('/');
            string relativePath = rawIcon.TrimStart('/');
            string absoluteUrl = baseUrl + "/" + relativePath;
            return Uri.TryCreate(absoluteUrl, UriKind.Absolute, out _) ? absoluteUrl : FallbackImageUri;
        }

        /// <summary>
        /// Trims and lowercases the value, so " DE" becomes "de" and maps to the bundled
        /// Images/de.png. Any code not in KnownCountryImageCodes gets the logo.
        /// </summary>
        private static string BuildCountryImageUri(string country)
        {
            if (string.IsNullOrWhiteSpace(country))
            {
                return FallbackImageUri;
            }

            string countryCode = country.Trim().ToLowerInvariant();
            return KnownCountryImageCodes.Contains(countryCode)
                ? "pack://application:,,,/Images/" + countryCode + ".png"
                : FallbackImageUri;
        }

        private void PingConsoleServers_Click(object sender, MouseButtonEventArgs e)
        {
            App.SafeFireAndForget(PingConsoleServersClickAsync(sender, e), "Console server ping click failed");
        }

        /// <summary>
        /// e.Handled is set before the first await, while the click event is still being routed. A
        /// load runs first if no servers are present. The servers are then pinged one after
        /// another.
        /// </summary>
        private async Task PingConsoleServersClickAsync(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (!consoleServersLoaded || consoleServers.Count == 0)
            {
                await EnsureConsoleServersLoadedAsync();
            }

            // Drops the click when a measurement is already running or the load produced no
            // servers.
            if (isMeasuringServerPings || consoleServers.Count == 0)
            {
                return;
            }

            isMeasuringServerPings = true;
            PingConsoleServersButton.IsEnabled = false;
            PingConsoleServersButton.Opacity = 0.7;
            PingConsoleServersButtonText.Text = "...در حال دریافت پینگ";

            try
            {
                PingConsoleServersButtonText.Text = "...در حال دریافت پینگ";
                // A copy is measured, so a reload that clears or fills consoleServers during the
                // awaits doesn't change the collection while it is being enumerated.
                var serversSnapshot = consoleServers.ToList();
                // ConfigureAwait(false) means the code after this await may run on a thread-pool
                // thread, which is why finally checks thread access before touching buttons.
                await MeasureConsoleServersPingBatchAsync(serversSnapshot).ConfigureAwait(false);
            }
            finally
            {
                if (Dispatcher.CheckAccess())
                {
                    FinishPingMeasurement();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(FinishPingMeasurement));
                }
            }
        }

        /// <summary>
        /// Sequential on purpose: each server's DNS lookup and ping finish before the next one
        /// starts. The worst case is about 10.2 s per server (8 s DNS plus 2.2 s ping).
        /// </summary>
        private async Task MeasureConsoleServersPingBatchAsync(List<ConsoleServer> servers)
        {
            if (servers == null || servers.Count == 0)
            {
                return;
            }

            foreach (var server in servers)
            {
                await MeasureServerPingAsync(server).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same sharing pattern as EnsureConsoleServersLoadedAsync: it completes at once when
        /// warm-up is done or no servers exist, and otherwise reuses the task in flight.
        /// </summary>
        private Task EnsureServerDnsWarmupAsync()
        {
            if (serverDnsWarmupDone || consoleServers.Count == 0)
            {
                return Task.CompletedTask;
            }

            if (serverDnsWarmupTask == null || serverDnsWarmupTask.IsCompleted)
            {
                serverDnsWarmupTask = WarmupServerDnsCacheAsync();
            }

            return serverDnsWarmupTask;
        }

        /// <summary>
        /// Resolves every server's ping host, with at most MaxConcurrentDnsWarmups lookups at a
        /// time. A failure in one item is logged and ignored, so one bad host does not stop the
        /// others. The done flag is set only after every item has finished.
        /// </summary>
        private async Task WarmupServerDnsCacheAsync()
        {
            if (serverDnsWarmupDone || consoleServers.Count == 0)
            {
                return;
            }

            using (var semaphore = new SemaphoreSlim(MaxConcurrentDnsWarmups))
            {
                // ToList starts one task per server at once; each task then waits on the semaphore
                // until a slot is free.
                var tasks = consoleServers.Select(async server =>
                {
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await ResolveServerPingHostAsync(server).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        App.LogIgnoredException("Console server DNS warmup item failed", ex);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }).ToList();

                // The semaphore is disposed only after every task has released it, because this
                // await stays inside the using block.
                await Task.WhenAll(tasks).ConfigureAwait(false);
                serverDnsWarmupDone = true;
                App.LogInfo($"Console server DNS warmup completed. Count: {consoleServers.Count}");
            }
        }

        /// <summary>
        /// Returns null for a missing server, a blank address or an address with no host. An IP
        /// literal is returned without any lookup. Otherwise the full address goes to the app DNS
        /// fallback under an 8-second token. The host taken from that answer is preferred, and the
        /// original host name is used when the answer yields nothing.
        /// </summary>
        private async Task<string> ResolveServerPingHostAsync(ConsoleServer server)
        {
            if (server == null || string.IsNullOrWhiteSpace(server.Address))
            {
                return null;
            }

            string originalHost = ExtractPingHost(server.Address);
            if (string.IsNullOrWhiteSpace(originalHost))
            {
                return null;
            }

            if (IPAddress.TryParse(originalHost, out _))
            {
                return originalHost;
            }

            using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(ServerDnsResolveTimeoutMs)))
            {
                string resolvedAddress = await AppDnsFallback.ResolveAddressForAppAsync(server.Address, cts.Token).ConfigureAwait(false);
                string resolvedHost = ExtractPingHost(resolvedAddress);
                return !string.IsNullOrWhiteSpace(resolvedHost) ? resolvedHost : originalHost;
            }
        }

        /// <summary>
        /// Shows the round-trip time on success. A missing host, a failed ping status or an
        /// exception all end with "-1" in the high-latency brush.
        /// </summary>
        private async Task MeasureServerPingAsync(ConsoleServer server)
        {
            if (server == null)
            {
                return;
            }

            for (int attempt = 1; attempt <= ServerPingAttempts; attempt++)
            {
                try
                {
                    string pingHost = await ResolveServerPingHostAsync(server).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(pingHost))
                    {
                        UpdateServerPingUi(server, "-1", ServerPingHighBrush);
                        return;
                    }

                    using (var ping = new Ping())
                    {
                        PingReply reply = await ping.SendPingAsync(pingHost, ServerPingTimeoutMs).ConfigureAwait(false);
                        if (reply.Status == IPStatus.Success)
                        {
                            long latency = reply.RoundtripTime;
                            // RoundtripTime is whole milliseconds, so 42 is shown as "42 MS", with
                            // its colour taken from GetServerPingBrush.
                            UpdateServerPingUi(server, $"{Math.Round((double)latency):0} MS", GetServerPingBrush(latency));
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogIgnoredException($"Console server ping attempt {attempt} failed", ex);
                }

                if (attempt < ServerPingAttempts)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }

            UpdateServerPingUi(server, "-1", ServerPingHighBrush);
        }

        /// <summary>
        /// Row properties feed bound UI, so off-thread callers queue the update with BeginInvoke
        /// and do not wait for it.
        /// </summary>
        private void UpdateServerPingUi(ConsoleServer server, string pingDisplay, Brush pingBrush)
        {
            if (server == null)
            {
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                server.PingDisplay = pingDisplay;
                server.PingBrush = pingBrush;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    server.PingDisplay = pingDisplay;
                    server.PingBrush = pingBrush;
                }));
            }
        }

        /// <summary>
        /// 80 ms or less is good, 81 to 150 ms is medium, and anything above 150 ms is high; for
        /// example 120 ms gives the medium brush.
        /// </summary>
        private static Brush GetServerPingBrush(long latencyMs)
        {
            if (latencyMs <= 80L)
            {
                return ServerPingGoodBrush;
            }

            if (latencyMs <= 150L)
            {
                return ServerPingMediumBrush;
            }

            return ServerPingHighBrush;
        }

        private static string ExtractPingHost(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            string trimmed = address.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri) && !string.IsNullOrWhiteSpace(absoluteUri.Host))
            {
                return absoluteUri.Host;
            }

            if (Uri.TryCreate("tcp://" + trimmed, UriKind.Absolute, out var tcpUri) && !string.IsNullOrWhiteSpace(tcpUri.Host))
            {
                return tcpUri.Host;
            }

            int slashIndex = trimmed.IndexOf('/');
            if (slashIndex >= 0)
            {
                trimmed = trimmed.Substring(0, slashIndex);
            }

            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                int closeBracketIndex = trimmed.IndexOf(']');
                if (closeBracketIndex > 1)
                {
                    return trimmed.Substring(1, closeBracketIndex - 1);
                }
            }

            int lastColonIndex = trimmed.LastIndexOf(':');
            if (lastColonIndex > 0 && trimmed.IndexOf(':') == lastColonIndex)
            {
                trimmed = trimmed.Substring(0, lastColonIndex);
            }

            return trimmed.Trim('[', ']');
        }

        /// <summary>
        /// Must run on the UI thread; PingConsoleServersClickAsync makes sure of that through the
        /// dispatcher.
        /// </summary>
        private void FinishPingMeasurement()
        {
            isMeasuringServerPings = false;
            PingConsoleServersButton.IsEnabled = true;
            PingConsoleServersButton.Opacity = 1.0;
            PingConsoleServersButtonText.Text = "دریافت پینگ سرورها";
        }

        /// <summary>
        /// Ignores a null selection, such as the one set when the panel opens. Rows with a
        /// non-positive AppId or NodeId are refused and logged. Otherwise the choice is saved, the
        /// panel closes, the page switches to connecting and ConnectRouteRequested is raised.
        /// </summary>
        private void ConsoleServerListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(ConsoleServerListView.SelectedItem is ConsoleServer selectedServer))
            {
                return;
            }

            if (selectedServer.AppId <= 0 || selectedServer.NodeId <= 0)
            {
                App.LogError("Console server selection failed because AppId or NodeId is invalid");
                return;
            }

            // Blank app names and images fall back to the console display name and the packaged
            // logo before they are saved.
            var selectedInfo = new SelectGameAndServerMenu.SelectedServerInfo
            {
                AppId = selectedServer.AppId,
                NodeId = selectedServer.NodeId,
                SelectedGameName = string.IsNullOrWhiteSpace(selectedServer.AppName) ? ConsoleDisplayName : selectedServer.AppName,
                SelectedServerName = selectedServer.Name,
                SelectedServerCountry = selectedServer.Country,
                SelectedServerAddress = selectedServer.Address,
                SelectedGameImage = string.IsNullOrWhiteSpace(selectedServer.AppImage) ? FallbackImageUri : selectedServer.AppImage
            };

            ConsoleRouteSettings.SetSelectedServer(selectedInfo);
            HideServerSelectionPanel();
            // Local state moves to connecting before the event is raised, so the page already
            // shows progress while the handler runs.
            routeIsConnected = false;
            routeIsConnecting = true;
            ConnectRouteButtonText.Text = "در حال اتصال...";
            UpdateRouteStatusText();
            App.LogInfo($"Console route server selected from console page. AppId: {selectedServer.AppId}, NodeId: {selectedServer.NodeId}, Server: {selectedServer.Name}, Address: {selectedServer.Address}");

            ConnectRouteRequested?.Invoke();
        }

        /// <summary>
        /// Public and static so other code can check the hotspot; any detection failure is logged
        /// and reported as off.
        /// </summary>
        public static bool IsWindowsHotspotEnabled()
        {
            try
            {
                return HasWindowsHotspotAddress();
            }
            catch (Exception ex)
            {
                App.LogError("Hotspot state detection failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True only when an interface in the Up state carries an IPv4 unicast address that matches
        /// WindowsHotspotIpv4Address exactly.
        /// </summary>
        private static bool HasWindowsHotspotAddress()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ipProps;
                try
                {
                    // Skips any adapter whose IP properties can't be read instead of failing the
                    // whole scan.
                    ipProps = nic.GetIPProperties();
                }
                catch
                {
                    continue;
                }

                foreach (var ip in ipProps.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        string.Equals(ip.Address.ToString(), WindowsHotspotIpv4Address, StringComparison.Ordinal) &&
                        nic.OperationalStatus == OperationalStatus.Up)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the host window by the drag distance, because the page header serves as the title
        /// bar.
        /// </summary>
        private void HeaderDragThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            try
            {
                var window = Window.GetWindow(this);
                if (window == null)
                {
                    return;
                }

                window.Left += e.HorizontalChange;
                window.Top += e.VerticalChange;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Console page drag update failed", ex);
            }
        }

        /// <summary>
        /// Back first closes an open server panel; only when no panel is open does it raise
        /// MenuClosed.
        /// </summary>
        private void Back_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (ServerSelectionPanel.Visibility == Visibility.Visible)
            {
                HideServerSelectionPanel();
                return;
            }

            MenuClosed?.Invoke();
        }

        /// <summary>
        /// Hides every application window instead of closing them, and sets MainPage.IsFormHidden
        /// before doing so.
        /// </summary>
        private void CloseWindow(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            MainPage.IsFormHidden = true;
            foreach (Window window in Application.Current.Windows)
            {
                window.Hide();
            }
        }

        private void MinimizeWindow(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Window window = Window.GetWindow(this);
            window?.SetCurrentValue(Window.WindowStateProperty, System.Windows.WindowState.Minimized);
        }

        /// <summary>
        /// Opens the Windows Mobile Hotspot settings page through its ms-settings URI, then
        /// refreshes at once; later changes are picked up by the 2-second poll.
        /// </summary>
        private void OpenHotspot_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            TryOpenShellTarget("ms-settings:network-mobilehotspot", "Windows Mobile Hotspot settings opened", "Hotspot settings open failed");
            RefreshHotspotState();
            UpdateRouteStatusText();
        }

        private void ConnectRoute_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            App.SafeFireAndForget(ConnectRouteClickAsync(), "Console route connect click failed");
        }

        /// <summary>
        /// Checks the hotspot, waits 600 ms and checks once more if it was off, and blocks with a
        /// warning when it is still off. Otherwise it labels the action as a change when a console
        /// route is already connected, or as a new selection otherwise, and opens the server panel.
        /// </summary>
        private async Task ConnectRouteClickAsync()
        {
            RefreshHotspotState();
            if (!IsWindowsHotspotEnabled())
            {
                await Task.Delay(600);
                RefreshHotspotState();
            }

            if (!IsWindowsHotspotEnabled())
            {
                if (!ConnectionSession.IsConsoleMode)
                {
                    ConnectRouteButtonText.Text = "اول هات‌اسپات را روشن کن";
                }
                UpdateRouteStatusText();
                App.LogWarning("Console route connect blocked because Windows Hotspot is off");
                return;
            }

            bool isChangeRequest = ConnectionSession.IsConsoleMode && routeIsConnected;
            ConnectRouteButtonText.Text = isChangeRequest ? "تغییر سرور..." : "انتخاب سرور...";
            StatusText.Text = isChangeRequest ? "وضعیت: سرور جدید را انتخاب کنید" : "وضعیت: سرور کنسول را انتخاب کنید";
            StatusText.Foreground = mutedTextBrush;
            App.LogInfo(isChangeRequest ? "Console server change opened" : "Console server list opened");

            ShowServerSelectionPanel();
        }

        /// <summary>
        /// Repeats the enable condition of UpdateDisconnectRouteButtonState on one fresh snapshot,
        /// so a click only raises DisconnectRouteRequested in console mode while some route or
        /// session activity exists.
        /// </summary>
        private void DisconnectRoute_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var session = ConnectionSession.Snapshot();
            if (!session.IsConsoleMode ||
                (!routeIsConnected &&
                 !routeIsConnecting &&
                 !session.IsTransportRunning &&
                 !session.IsBusy &&
                 !session.IsConnected))
            {
                return;
            }

            App.LogInfo("Console route disconnect requested from console page");
            DisconnectRouteRequested?.Invoke();
        }

        /// <summary>
        /// UseShellExecute lets the shell resolve URI targets such as ms-settings:. Launch failures
        /// are logged and never thrown.
        /// </summary>
        private static void TryOpenShellTarget(string target, string successLog, string failureLogPrefix)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                App.LogInfo(successLog);
            }
            catch (Exception ex)
            {
                App.LogError(failureLogPrefix + ": " + ex.Message);
            }
        }
    }
}
