/*
 * Lets the user pick a game and then one of that game's servers, using data fetched from the API.
 * The constructor starts LoadGames, which keeps the raw response in apiGamesCache and fills Games
 * with everything except general and console entries. Both lists are shown 50 items per page
 * through UpdateGamePage and UpdateServerPage, and each is filtered by a search box whose
 * placeholder text counts as no filter. Picking a game stores it in selectedGameContext and builds
 * Servers from the cached nodes. Picking a server saves it through SecureServerStorage, raises the
 * static events and slides the menu out. Pings run one server at a time off the UI thread and are
 * marshalled back through the Dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Toolkit.Uwp.Notifications;
using H.NotifyIcon;
using MelneVia.Page;
using Path = System.IO.Path; // مشخص کردن که از System.IO.Path استفاده شود
using WpfSize = System.Windows.Size;
using WpfPoint = System.Windows.Point;

namespace MelneVia
{
    public partial class SelectGameAndServerMenu : UserControl
    {
        /// <summary>
        /// True while MainPage_PowerButtonPressed is attached to the static
        /// MainPage.PowerButtonPressed event, so the constructor and Loaded can both call
        /// SubscribePowerButtonPressed without attaching the handler twice.
        /// </summary>
        private bool isPowerButtonPressedSubscribed;
        /// <summary>
        /// Holds the latest LoadGames run; EnsureGamesLoadedAsync awaits it before deciding whether
        /// a second load is needed.
        /// </summary>
        private Task loadGamesTask;
        /// <summary>
        /// Set while code itself replaces GameListView's items or selection, so the
        /// SelectionChanged and preview-click handlers ignore those changes instead of calling
        /// SelectGame and switching to the server list.
        /// </summary>
        private bool suppressGameSelectionChanged;
        /// <summary>
        /// The full deserialized response, including the general and console entries left out of
        /// Games; LoadServers looks up a game's nodes here by Id. It stays null until a response
        /// parses.
        /// </summary>
        private List<ApiGame> apiGamesCache;
        /// <summary>
        /// Filtering compares the box text with this exact string, so while it is shown every game
        /// passes the filter.
        /// </summary>
        private const string GameSearchPlaceholder = "...جستجو بر اساس نام بازی";
        private const string ServerSearchPlaceholder = "...جستجو بر اساس نام سرور";
        private const string FallbackImageUri = "pack://application:,,,/Logo.ico";
        private const string ConsoleApiGameName = "Console";
        /// <summary>
        /// Shared by both lists; for example 120 games give ceil(120 / 50) = 3 pages, the last
        /// holding 20.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Set once a game has been applied. It enables the server tab and decides whether choosing
        /// a server closes the menu.
        /// </summary>
        private bool isGameSelected = false;
        /// <summary>
        /// Only chooses between the two sets of tab captions; PrepareForNormalSelectionMode sets
        /// it, and PrepareForNewSelection copies its argument into it.
        /// </summary>
        private bool isChangingExistingSelection = false;
        /// <summary>
        /// The chosen game, kept apart from GameListView.SelectedItem because paging replaces
        /// ItemsSource and the chosen game may not be on the current page.
        /// </summary>
        private Game selectedGameContext;
        /// <summary>
        /// Blocks a second ping run from starting while one is still going.
        /// </summary>
        private bool isMeasuringServerPings;
        /// <summary>
        /// Timeout for each ICMP echo; ResolveServerPingHostAsync has its own, longer limit for
        /// name resolution.
        /// </summary>
        private const int ServerPingTimeoutMs = 2200;
        private const int ServerPingResolveTimeoutMs = 8000;
        /// <summary>
        /// At 1, MeasureServerPingAsync's loop runs once and its 250 ms pause between attempts is
        /// never reached.
        /// </summary>
        private const int ServerPingAttempts = 1;
        /// <summary>
        /// Latency up to 80 ms counts as good, up to 150 ms as medium, and anything above as high;
        /// both bounds are inclusive.
        /// </summary>
        private const float GoodServerPingThresholdMs = 80f;
        private const float MediumServerPingThresholdMs = 150f;
        /// <summary>
        /// Country codes that have a matching Images/&lt;code&gt;.png; any other code shows the
        /// fallback image.
        /// </summary>
        private static readonly HashSet<string> KnownCountryImageCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bh", "de", "ir", "it", "nl", "om", "ru", "se", "sg", "tr", "uae", "am"
        };
        /// <summary>
        /// Frozen at creation, so one instance can be shared by every ApiNode and read from any
        /// thread.
        /// </summary>
        private static readonly System.Windows.Media.Brush ServerPingDefaultBrush = CreateFrozenBrush("#A7ACCA");
        private static readonly System.Windows.Media.Brush ServerPingGoodBrush = CreateFrozenBrush("#38FC7F");
        private static readonly System.Windows.Media.Brush ServerPingMediumBrush = CreateFrozenBrush("#FFC857");
        private static readonly System.Windows.Media.Brush ServerPingHighBrush = CreateFrozenBrush("#FF6B6B");

        /// <summary>
        /// Every selectable game in API order; the list view only ever shows one filtered page of
        /// it.
        /// </summary>
        public ObservableCollection<Game> Games { get; set; } = new ObservableCollection<Game>();

        /// <summary>
        /// Nodes of the current game, rebuilt and sorted by name on each LoadServers call.
        /// </summary>
        private readonly ObservableCollection<ApiNode> Servers = new ObservableCollection<ApiNode>();
        private int currentGamePage = 1;
        private int currentServerPage = 1;
        /// <summary>
        /// Game fields are filled in ApplySelectedGame and server fields in
        /// ServerListView_SelectionChanged; the whole object is saved each time a server is chosen.
        /// </summary>
        private readonly SelectedServerInfo selectedServerInfo = new SelectedServerInfo();
        public SelectGameAndServerMenu()
        {
            InitializeComponent();
            SetActiveSelectionTab(showGameTab: true);
            // LoadGames runs synchronously only until its first await that has not yet completed,
            // so the rest of the constructor runs while the request is still in flight. When the
            // request finishes, LoadGames goes back to page 1 and redraws.
            loadGamesTask = LoadGames();
            DataContext = this;
            // These resets already call UpdateGamePage and UpdateServerPage, so both lists get
            // their first, possibly empty, page right away.
            ResetGameSearchBox();
            ResetServerSearchBox();
            Loaded += SelectGameAndServerMenu_Loaded;
            Unloaded += SelectGameAndServerMenu_Unloaded;
            // Subscribing here as well as in Loaded means the handler is attached before the first
            // Loaded; the flag keeps it to a single attachment.
            SubscribePowerButtonPressed();
        }
        
        private void SelectGameAndServerMenu_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribePowerButtonPressed();
        }

        private void SelectGameAndServerMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches from the static event while the control is out of the tree; Loaded attaches
            // it again if the control is shown once more.
            UnsubscribePowerButtonPressed();
        }

        private void SubscribePowerButtonPressed()
        {
            if (isPowerButtonPressedSubscribed)
            {
                return;
            }

            MainPage.PowerButtonPressed += MainPage_PowerButtonPressed;
            isPowerButtonPressedSubscribed = true;
        }

        private void UnsubscribePowerButtonPressed()
        {
            if (!isPowerButtonPressedSubscribed)
            {
                return;
            }

            MainPage.PowerButtonPressed -= MainPage_PowerButtonPressed;
            isPowerButtonPressedSubscribed = false;
        }

        private static bool IsConsoleApiGame(ApiGame game)
        {
            // A null game or blank name gives false; otherwise the match ignores case and
            // surrounding spaces, so " console " counts.
            return game != null
                && !string.IsNullOrWhiteSpace(game.Name)
                && string.Equals(game.Name.Trim(), ConsoleApiGameName, StringComparison.OrdinalIgnoreCase);
        }

        private static System.Windows.Media.Brush CreateFrozenBrush(string color)
        {
            // ConvertFromString accepts "#RRGGBB" text and throws on text it cannot parse.
            var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        private void DraggableThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Moves the host window by the thumb's drag offset; nothing happens if the control has
            // no window.
            var window = System.Windows.Window.GetWindow(this);
            if (window != null)
            {
                window.Left += e.HorizontalChange;
                window.Top += e.VerticalChange;
            }

        }

        private IEnumerable<Game> GetFilteredGames()
        {
            // Case-insensitive substring match on the name; empty text or the placeholder returns
            // Games itself, unfiltered.
            return string.IsNullOrEmpty(SearchBox.Text) || SearchBox.Text == GameSearchPlaceholder
                ? Games
                : Games.Where(game => game.Name.IndexOf(SearchBox.Text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void ResetGameSearchBox()
        {
            SearchBox.Text = GameSearchPlaceholder;
            SearchBox.Opacity = 0.5;
            // Keeps the game tab clickable while the placeholder is shown; SearchBox_GotFocus
            // turns this off during typing.
            SelectGameText.IsHitTestVisible = true;
            currentGamePage = 1;
            UpdateGamePage();
        }

        private void ResetServerSearchBox()
        {
            ServerSearchBox.Text = ServerSearchPlaceholder;
            ServerSearchBox.Opacity = 0.5;
            currentServerPage = 1;
            UpdateServerPage();
        }

        private void SetSearchFrameVisible(bool isVisible)
        {
            SearchFrame.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ServerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every text change, including the placeholder being written back, returns to the
            // first page.
            currentServerPage = 1;
            UpdateServerPage();
        }

        private void ServerSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clears the placeholder on focus so typing starts from an empty box at full opacity.
            if (ServerSearchBox.Text == ServerSearchPlaceholder)
            {
                ServerSearchBox.Text = "";
                ServerSearchBox.Opacity = 1;
            }
        }

        private void ServerSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A box left blank or holding only spaces gets the placeholder and dimmed look back.
            if (string.IsNullOrWhiteSpace(ServerSearchBox.Text))
            {
                ServerSearchBox.Text = ServerSearchPlaceholder;
                ServerSearchBox.Opacity = 0.5;
            }
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restart at page 1, since the old page number may lie past the end of the new result.
            currentGamePage = 1;
            UpdateGamePage();
        }

        private void UpdateGamePage()
        {
            // Called from the constructor path too; the guard covers a list view that is not there
            // yet.
            if (GameListView == null)
            {
                return;
            }

            var filteredGames = GetFilteredGames().ToList();
            // Worked case: 120 matches with currentGamePage at 5 give pageCount 3, the page is
            // clamped to 3, and the page shows items 100 to 119. With no matches pageCount stays
            // 1, so the page is never 0.
            int pageCount = Math.Max(1, (int)Math.Ceiling(filteredGames.Count / (double)PageSize));
            currentGamePage = Math.Max(1, Math.Min(currentGamePage, pageCount));

            var pageGames = filteredGames
                .Skip((currentGamePage - 1) * PageSize)
                .Take(PageSize)
                .ToList();
            // Prefers the stored game so the selection survives paging, even when the list view's
            // own selection was dropped.
            var selectedGame = selectedGameContext ?? GameListView.SelectedItem as Game;
            // The earlier flag value is put back instead of cleared, so a caller that already
            // suppresses selection handling keeps it after this returns.
            var previouslySuppressed = suppressGameSelectionChanged;
            suppressGameSelectionChanged = true;
            try
            {
                GameListView.ItemsSource = pageGames;
                // Game does not override Equals, so Contains only finds the very instance held in
                // Games; the selection is restored only on the page that holds it.
                if (selectedGame != null && pageGames.Contains(selectedGame))
                {
                    GameListView.SelectedItem = selectedGame;
                }
            }
            finally
            {
                suppressGameSelectionChanged = previouslySuppressed;
            }

            // The pager is shown only when matches exceed one page; for example 50 matches hide it
            // and 51 show it.
            UpdatePaginationControls(
                GameListView,
                "GamePaginationPanel",
                "GamePageText",
                "PreviousGamePageButton",
                "NextGamePageButton",
                currentGamePage,
                pageCount,
                filteredGames.Count > PageSize);
        }

        private IEnumerable<ApiNode> GetFilteredServers()
        {
            string searchText = ServerSearchBox.Text;
            // Unlike the game filter, whitespace-only text also counts as no filter here.
            return string.IsNullOrWhiteSpace(searchText) || searchText == ServerSearchPlaceholder
                ? Servers
                : Servers.Where(server => server.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void UpdateServerPage()
        {
            if (ServerListView == null)
            {
                return;
            }

            var filteredServers = GetFilteredServers().ToList();
            int pageCount = Math.Max(1, (int)Math.Ceiling(filteredServers.Count / (double)PageSize));
            currentServerPage = Math.Max(1, Math.Min(currentServerPage, pageCount));

            // No selection is restored for servers; replacing ItemsSource clears the server list
            // view's selection.
            ServerListView.ItemsSource = filteredServers
                .Skip((currentServerPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            UpdatePaginationControls(
                ServerListView,
                "ServerPaginationPanel",
                "ServerPageText",
                "PreviousServerPageButton",
                "NextServerPageButton",
                currentServerPage,
                pageCount,
                filteredServers.Count > PageSize);
        }

        private static void UpdatePaginationControls(
            ListView listView,
            string panelName,
            string pageTextName,
            string previousButtonName,
            string nextButtonName,
            int currentPage,
            int pageCount,
            bool isVisible)
        {
            // The pager lives inside the list view's control template, so the template is applied
            // first so its named parts exist before FindName runs.
            listView.ApplyTemplate();

            // Any named part the template lacks is skipped; the pattern match fails on null, so
            // nothing throws.
            if (listView.Template.FindName(panelName, listView) is FrameworkElement paginationPanel)
            {
                paginationPanel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            if (listView.Template.FindName(pageTextName, listView) is TextBlock pageText)
            {
                pageText.Text = $"صفحه {currentPage} از {pageCount}";
            }

            if (listView.Template.FindName(previousButtonName, listView) is Button previousButton)
            {
                // For page 1 of 3 this disables Previous and enables Next; a single page disables
                // both.
                previousButton.IsEnabled = currentPage > 1;
            }

            if (listView.Template.FindName(nextButtonName, listView) is Button nextButton)
            {
                nextButton.IsEnabled = currentPage < pageCount;
            }
        }

        private void PreviousGamePageButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentGamePage <= 1)
            {
                return;
            }

            currentGamePage--;
            UpdateGamePage();
            GameListView.ScrollIntoView(GameListView.Items.Cast<object>().FirstOrDefault());
        }

        private void NextGamePageButton_Click(object sender, RoutedEventArgs e)
        {
            // No upper-bound check is needed here because UpdateGamePage clamps; at page 3 of 3
            // the counter goes to 4 and is clamped back to 3.
            currentGamePage++;
            UpdateGamePage();
            // Scrolls to the first item so a new page starts at the top rather than at the old
            // scroll offset.
            GameListView.ScrollIntoView(GameListView.Items.Cast<object>().FirstOrDefault());
        }

        private void PreviousServerPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentServerPage <= 1)
            {
                return;
            }

            currentServerPage--;
            UpdateServerPage();
            ServerListView.ScrollIntoView(ServerListView.Items.Cast<object>().FirstOrDefault());
        }

        private void NextServerPageButton_Click(object sender, RoutedEventArgs e)
        {
            // As with games, UpdateServerPage clamps an increment past the last page.
            currentServerPage++;
            UpdateServerPage();
            ServerListView.ScrollIntoView(ServerListView.Items.Cast<object>().FirstOrDefault());
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (SearchBox.Text == GameSearchPlaceholder)
            {
                SearchBox.Text = "";
                SearchBox.Opacity = 1;
                // While the user types, the game tab ignores clicks; SearchBox_LostFocus always
                // turns them back on.
                SelectGameText.IsHitTestVisible = false;
            }
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = GameSearchPlaceholder;
                SearchBox.Opacity = 0.5;
            }
            SelectGameText.IsHitTestVisible = true;
        }



        private static string BuildGameImageUri(string icon)
        {
            // A blank icon shows the fallback logo from the app's own resources.
            if (string.IsNullOrWhiteSpace(icon))
            {
                return FallbackImageUri;
            }

            var value = icon.Trim();
            // Values that already parse as absolute URIs are used unchanged.
            if (Uri.TryCreate(value, UriKind.Absolute, out _))
            {
                return value;
            }

            // Trimming both sides leaves exactly one slash at the join, so a base ending in "/"
            // and the icon "/icons/a.png" give base + "/icons/a.png".
            var baseUrl = Config.ApiBaseUrl.TrimEnd('/');
            var relativePath = value.TrimStart('/');
            var combinedUrl = $"{baseUrl}/{relativePath}";

            return Uri.TryCreate(combinedUrl, UriKind.Absolute, out _)
                ? combinedUrl
                : FallbackImageUri;
        }

        private static string BuildCountryImageUri(string country)
        {
            if (string.IsNullOrWhiteSpace(country))
            {
                return FallbackImageUri;
            }

            // " DE " becomes "de" and maps to Images/de.png; blanks and unlisted codes give the
            // fallback.
            var countryCode = country.Trim().ToLowerInvariant();
            if (!KnownCountryImageCodes.Contains(countryCode))
            {
                return FallbackImageUri;
            }

            return $"pack://application:,,,/Images/{countryCode}.png";
        }

        private async Task LoadGames()
        {
            try
            {
                // The request goes through the saved-token client and gets 20 seconds to complete.
                using (var response = await DorviRia.DorviRiaApiClient.GetWithSavedTokenRenewAsync(
                    $"{Config.ApiBaseUrl}/api/tunnel/apps/",
                    TimeSpan.FromSeconds(20)))
                {
                    // On 401 or 403 a logout is requested. MainPage.isLogoutConfirmationPending is held true only
                    // while that handler runs.
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        MainPage.isLogoutConfirmationPending = true;
                        MainPage.RequestLogout?.Invoke();
                        MainPage.isLogoutConfirmationPending = false;
                        // Returning here also skips the page reset at the end of the method, so
                        // the list keeps whatever it showed before.
                        return;
                    }

                    // Other failing status codes throw here; the catch below logs them, and Games
                    // keeps its previous contents.
                    response.EnsureSuccessStatusCode();

                    string json = await response.Content.ReadAsStringAsync();
                    // The DNS warmup gets the raw JSON and is not awaited, so parsing and icon
                    // loading go on without waiting for it.
                    App.SafeFireAndForget(
                        MelneVia.DorviRia.AppDnsFallback.WarmupDomainsFromJsonAsync(json),
                        "App startup DNS warmup failed");
                    // A JSON body of null leaves apiGamesCache null; Games is then left as it was,
                    // and EnsureGamesLoadedAsync will try again.
                    apiGamesCache = JsonConvert.DeserializeObject<List<ApiGame>>(json);

                    if (apiGamesCache != null)
                    {
                        // Games is cleared only after a successful parse. The icons are fetched
                        // concurrently, and Task.WhenAll returns its results in source order, so
                        // Games keeps the API order.
                        Games.Clear();
                        foreach (var game in await Task.WhenAll(
                            apiGamesCache
                                .Where(apiGame => !apiGame.IsGeneral && !IsConsoleApiGame(apiGame))
                                .Select(async apiGame => new Game
                                {
                                    Id = apiGame.Id,
                                    Name = apiGame.Name ?? string.Empty,
                                    Image = await MelneVia.DorviRia.GameIconCache.GetOrCacheAsync(
                                        BuildGameImageUri(apiGame.Icon),
                                        FallbackImageUri,
                                        MelneVia.Page.LoginWindow.Token)
                                })
                            .ToList()))
                        {
                            Games.Add(game);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including bad JSON or a failed icon fetch, is only logged; the page
                // reset below still runs.
                App.LogError("Failed to load games from API: " + ex.Message);
            }

            currentGamePage = 1;
            UpdateGamePage();
        }

        private async Task EnsureGamesLoadedAsync()
        {
            // Waits for a load already in progress instead of starting a second request alongside
            // it.
            if (loadGamesTask != null)
            {
                await loadGamesTask;
            }

            // Loads again only when the earlier attempt left no games; a failed first load
            // therefore gets exactly one retry for each call.
            if (apiGamesCache != null && apiGamesCache.Count > 0)
            {
                return;
            }

            loadGamesTask = LoadGames();
            await loadGamesTask;
        }

        private async Task LoadServers()
        {
            // Servers is emptied before any check, so a failed lookup leaves no stale servers from
            // the previous game.
            Servers.Clear();
            // The order is the reverse of UpdateGamePage: the list view's current selection wins
            // and the stored game is the fallback.
            var selectedGame = GameListView.SelectedItem as Game ?? selectedGameContext;
            if (selectedGame != null)
            {
                if (apiGamesCache == null)
                {
                    App.LogWarning("API data not loaded when attempting to load servers");
                    return;
                }

                // Matched by Id against the raw cache, because Game copies keep only Id, name and
                // image.
                var gameData = apiGamesCache.FirstOrDefault(game => game.Id == selectedGame.Id);
                if (gameData == null)
                {
                    App.LogWarning("No data found for selected game: " + selectedGame.Name);
                    return;
                }

                // Each node is copied into a new ApiNode carrying the game's name and image, so
                // every ping display starts at "..." with the default brush.
                foreach (var node in gameData.Nodes ?? Enumerable.Empty<ApiNode>())
                {
                    // A null address becomes empty, and ResolveServerPingHostAsync treats that as
                    // having no host to ping.
                    string rawAddress = (node.Address ?? string.Empty).Trim();

                    Servers.Add(new ApiNode
                    {
                        Id = node.Id,
                        AppId = gameData.Id,
                        Name = node.Name ?? string.Empty,
                        AppName = selectedGame.Name ?? string.Empty,
                        AppImage = selectedGame.Image ?? FallbackImageUri,
                        Address = rawAddress,
                        Country = BuildCountryImageUri(node.Country)
                    });
                }

                // 🔹 مرتب‌سازی قبل از پاک کردن!
                var sortedServers = Servers
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // حالا مطمئن شو که مجموعه از ابتدا خالی بوده
                Servers.Clear();

                // 🔹 حالا اضافه کردن با ترتیب مرتب‌شده
                foreach (var server in sortedServers)
                {
                    // The ordering is ordinal and ignores case, so "alpha" comes before "Beta".
                    Servers.Add(server);
                }
            }

            // 🔒 اطمینان از اجرا روی UI thread
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Back to page 1, so the previous game's page number does not carry over to the
                // new list.
                currentServerPage = 1;
                UpdateServerPage();
            });
        }

        private void PingServersButton_Click(object sender, RoutedEventArgs e)
        {
            // The click handler only starts the async work and passes a message to
            // App.SafeFireAndForget.
            App.SafeFireAndForget(PingServersButtonClickAsync(sender, e), "Server ping button click failed");
        }

        private async Task PingServersButtonClickAsync(object sender, RoutedEventArgs e)
        {
            // Does nothing while a run is active or when the list is empty, so clicks cannot start
            // overlapping runs.
            if (isMeasuringServerPings || Servers.Count == 0)
            {
                return;
            }

            isMeasuringServerPings = true;
            PingServersButton.IsEnabled = false;
            PingServersButton.Content = "...درحال دریافت پینگ";

            try
            {
                // Works on a snapshot, so reloading Servers during the run does not disturb the
                // loop; results still go to the snapshot's node objects.
                var servers = Servers.ToList();
                await UpdatePingServersButtonTextAsync("...درحال دریافت پینگ").ConfigureAwait(false);
                await MeasureServersPingBatchAsync(servers).ConfigureAwait(false);
            }
            finally
            {
                // After ConfigureAwait(false) this may run on a pool thread, so the button is
                // reset directly only on the UI thread and otherwise through the Dispatcher.
                isMeasuringServerPings = false;
                if (Dispatcher.CheckAccess())
                {
                    PingServersButton.IsEnabled = true;
                    PingServersButton.Content = "دریافت پینگ سرورها";
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        PingServersButton.IsEnabled = true;
                        PingServersButton.Content = "دریافت پینگ سرورها";
                    });
                }
            }
        }

        private async Task MeasureServersPingBatchAsync(List<ApiNode> servers)
        {
            // Null or empty input returns at once without touching the UI.
            if (servers == null || servers.Count == 0)
            {
                return;
            }

            // Measure servers one at a time.
            foreach (var server in servers)
            {
                // Sequential, so the worst case adds up; ten unreachable IP-literal servers take
                // about 10 × 2.2 s = 22 s.
                await MeasureServerPingAsync(server).ConfigureAwait(false);
            }
        }

        private async Task<string> ResolveServerPingHostAsync(ApiNode server)
        {
            // A null server or blank address returns null, and the caller shows "-1" for it.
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
                // IP literals need no resolution.
                return originalHost;
            }

            // Name resolution gets its own 8-second limit through this token; the timeout covers
            // only the DNS fallback call.
            using (var resolveCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(ServerPingResolveTimeoutMs)))
            {
                string resolvedAddress = await MelneVia.DorviRia.AppDnsFallback.ResolveAddressForAppAsync(server.Address, resolveCts.Token).ConfigureAwait(false);
                string resolvedHost = ExtractPingHost(resolvedAddress);

                // If resolution yields nothing usable, the original host name is returned and Ping
                // resolves it itself.
                return string.IsNullOrWhiteSpace(resolvedHost)
                    ? originalHost
                    : resolvedHost;
            }
        }

        private async Task MeasureServerPingAsync(ApiNode server)
        {
            if (server == null)
            {
                return;
            }

            for (int attempt = 1; attempt <= ServerPingAttempts; attempt++)
            {
                try
                {
                    // Exceptions from resolving or pinging are caught below and logged, and the
                    // server then ends as "-1" in the high brush.
                    string host = await ResolveServerPingHostAsync(server).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(host))
                    {
                        UpdateServerPingUi(server, "-1", ServerPingHighBrush);
                        return;
                    }

                    using (var ping = new System.Net.NetworkInformation.Ping())
                    {
                        var reply = await ping.SendPingAsync(host, ServerPingTimeoutMs).ConfigureAwait(false);
                        // A reply with any status other than Success falls through to the "-1"
                        // result after the loop.
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        {
                            long latencyMs = reply.RoundtripTime;
                            // For example 63 ms gives "63 MS" in green, 120 ms yellow and 200 ms
                            // red.
                            UpdateServerPingUi(
                                server,
                                $"{Math.Round((double)latencyMs):0} MS",
                                GetServerPingBrush(latencyMs));
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogIgnoredException($"Server ping attempt {attempt} failed", ex);
                }

                if (attempt < ServerPingAttempts)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }

            UpdateServerPingUi(server, "-1", ServerPingHighBrush);
        }

        private Task UpdatePingServersButtonTextAsync(string text)
        {
            // Sets the caption directly on the UI thread; otherwise it queues the change and
            // returns that operation's task.
            if (Dispatcher.CheckAccess())
            {
                PingServersButton.Content = text;
                return Task.CompletedTask;
            }

            return Dispatcher.InvokeAsync(() => PingServersButton.Content = text).Task;
        }

        private void UpdateServerPingUi(ApiNode server, string pingDisplay, System.Windows.Media.Brush pingBrush)
        {
            if (server == null)
            {
                return;
            }

            // ApiNode raises PropertyChanged, so bound rows repaint; the setters must run on the
            // UI thread, which is why a pool-thread caller is redirected.
            if (Dispatcher.CheckAccess())
            {
                server.PingDisplay = pingDisplay;
                server.PingBrush = pingBrush;
                return;
            }

            // BeginInvoke does not wait, so the next server's ping starts without waiting for this
            // row to update.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                server.PingDisplay = pingDisplay;
                server.PingBrush = pingBrush;
            }));
        }

        private static System.Windows.Media.Brush GetServerPingBrush(long latencyMs)
        {
            // Bounds are inclusive: 80 is good, 81 and 150 are medium, 151 is high.
            if (latencyMs <= GoodServerPingThresholdMs)
            {
                return ServerPingGoodBrush;
            }

            return latencyMs <= MediumServerPingThresholdMs
                ? ServerPingMediumBrush
                : ServerPingHighBrush;
        }

        private static string ExtractPingHost(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            string candidate = address.Trim();
            // A full URI gives its host. The host must be non-blank because text such as
            // "name:443" can parse as a URI whose scheme is "name" and whose host is empty.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out Uri absoluteUri) && !string.IsNullOrWhiteSpace(absoluteUri.Host))
            {
                return absoluteUri.Host;
            }

            // Adding a scheme lets "name:443" or "name/path" parse as a host and port.
            if (Uri.TryCreate("tcp://" + candidate, UriKind.Absolute, out Uri schemelessUri) && !string.IsNullOrWhiteSpace(schemelessUri.Host))
            {
                return schemelessUri.Host;
            }

            // Manual fallback: cut off any path first.
            int pathIndex = candidate.IndexOf('/');
            if (pathIndex >= 0)
            {
                candidate = candidate.Substring(0, pathIndex);
            }

            // A bracketed IPv6 address such as "[addr]:443" returns the text between the brackets;
            // "[]" skips this step.
            if (candidate.StartsWith("[", StringComparison.Ordinal))
            {
                int endBracket = candidate.IndexOf(']');
                if (endBracket > 1)
                {
                    return candidate.Substring(1, endBracket - 1);
                }
            }

            int colonIndex = candidate.LastIndexOf(':');
            // Only a single colon is treated as a port separator, so a bare IPv6 address with
            // several colons is kept whole.
            if (colonIndex > 0 && candidate.IndexOf(':') == colonIndex)
            {
                candidate = candidate.Substring(0, colonIndex);
            }

            return candidate.Trim('[', ']');
        }



        // event برای اطلاع‌رسانی بستن منو
        public event Action MenuClosed;
        /// <summary>
        /// Raised after every saved server choice, so other views can refresh from storage.
        /// </summary>
        public static event Action ServerUpdated;
        /// <summary>
        /// Raised only when the menu closes after a server choice while the connection session
        /// reports a running transport.
        /// </summary>
        public static event Action ServerChangeWithConnect;
        // انتخاب بازی
        private void GameListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignore selections made by code, such as page redraws and saved-state restore.
            if (suppressGameSelectionChanged)
            {
                return;
            }

            if (GameListView.SelectedItem is Game selectedGame)
            {
                SelectGame(selectedGame);
            }
        }

        private void GameListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Re-selecting the already selected item does not reliably raise SelectionChanged,
            // so reopen the selected server list explicitly on actual user clicks.
            if (suppressGameSelectionChanged || !(e.OriginalSource is DependencyObject source))
            {
                return;
            }

            // ContainerFromElement maps the clicked element to its row. Preview runs before the
            // selection changes, so only a click on the row that was already selected reaches
            // SelectGame here; other rows go through SelectionChanged.
            if (ItemsControl.ContainerFromElement(GameListView, source) is ListViewItem listViewItem && listViewItem.IsSelected)
            {
                if (listViewItem.DataContext is Game selectedGame)
                {
                    SelectGame(selectedGame);
                }
            }
        }

        private void SelectGame(Game selectedGame)
        {
            // Applied first so that LoadServers can fall back to selectedGameContext, and so the
            // server tab already shows when the list fills.
            ApplySelectedGame(selectedGame);
            ResetServerSearchBox();
            LoadServers();
        }

        private void ApplySelectedGame(Game selectedGame)
        {
            // Stored before anything else, since UpdateGamePage and LoadServers read it.
            selectedGameContext = selectedGame;
            selectedServerInfo.SelectedGameName = selectedGame.Name;
            selectedServerInfo.SelectedGameImage = selectedGame.Image;
            SelectGameText.Text = isChangingExistingSelection ? "تغییر بازی" : "انتخاب بازی";
            SelectServerText.Text = isChangingExistingSelection ? "تغییر سرور" : "انتخاب سرور";

            // Switches to the server view; both search boxes and the search frame are hidden
            // there, and the ping button is shown.
            GameListView.Visibility = Visibility.Collapsed;
            ServerListView.Visibility = Visibility.Visible;
            SearchBox.Visibility = Visibility.Collapsed;
            ServerSearchBox.Visibility = Visibility.Collapsed;
            SetSearchFrameVisible(false);
            PingServersButton.Visibility = Visibility.Visible;
            isGameSelected = true;
            SelectGameText.IsHitTestVisible = true;
            SetActiveSelectionTab(showGameTab: false);
        }
        // انتخاب سرور
        private void ServerListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as when ItemsSource is replaced, is ignored.
            if (!(ServerListView.SelectedItem is ApiNode selectedServer))
            {
                return;
            }

            var selectedGame = GameListView.SelectedItem as Game ?? selectedGameContext;
            if (selectedGame == null)
            {
                return;
            }

            selectedServerInfo.SelectedServerName = selectedServer.Name;
            selectedServerInfo.SelectedServerCountry = selectedServer.Country;
            selectedServerInfo.SelectedServerAddress = selectedServer.Address;
            selectedServerInfo.NodeId = selectedServer.Id;
            selectedServerInfo.AppId = selectedGame.Id;
            // The game fields come from the last ApplySelectedGame and the server fields from the
            // lines just above, so all seven values describe one choice.
            SecureServerStorage.SaveSelectedServer(
                selectedServerInfo.AppId,
                selectedServerInfo.NodeId,
                selectedServerInfo.SelectedGameName,
                selectedServerInfo.SelectedServerName,
                selectedServerInfo.SelectedServerCountry,
                selectedServerInfo.SelectedGameImage,
                selectedServerInfo.SelectedServerAddress);

            // اطلاع‌رسانی از تغییر سرور برای به‌روزرسانی UI
            ServerUpdated?.Invoke();

            if (isGameSelected)
            {
                // The close animation starts before the reconnect event fires; both are skipped
                // while no game is marked as selected.
                BeginSlideOutAndCloseMenu();

                //اگر کانکشن داخل دستگاه برقرار است مجدد اتصال برقرار می شود
                if (MelneVia.DorviRia.ConnectionSession.Snapshot().IsTransportRunning)
                {
                    ServerChangeWithConnect?.Invoke();
                }
            }
        }

        private void MainPage_PowerButtonPressed()
        {
            // The power button closes the menu with the same animation as choosing a server.
            BeginSlideOutAndCloseMenu();
        }

        private void BeginSlideOutAndCloseMenu()
        {
            // The storyboard is cloned so that each close gets its own Completed handler, instead
            // of adding handlers to the shared resource.
            var slideOutAnimation = ((Storyboard)this.Resources["SlideOutAnimation"]).Clone();
            slideOutAnimation.Completed += (s, args) =>
            {
                // A RenderTransform that is not a TranslateTransform makes the cast below throw
                // inside this handler.
                this.Visibility = Visibility.Collapsed;
                ((System.Windows.Media.TranslateTransform)this.RenderTransform).X = -420;
                // The arrow is redrawn only when the host window is MainPage; MenuClosed is raised
                // either way.
                if (System.Windows.Window.GetWindow(this) is MainPage mainPage)
                {
                    mainPage.ArrowPolyline.Points = new System.Windows.Media.PointCollection
                    {
                        new WpfPoint(1, 1),
                        new WpfPoint(7, 7),
                        new WpfPoint(1, 13)
                    };
                }
                MenuClosed?.Invoke();
            };

            slideOutAnimation.Begin(this);
        }

        public void PrepareForNormalSelectionMode()
        {
            // Used by the saved-selection path so the tab captions read as changing an existing
            // choice.
            isChangingExistingSelection = true;
            SelectGameText.Visibility = Visibility.Visible;
            SelectGameText.Text = "تغییر بازی";
            SelectServerText.Text = "تغییر سرور";
        }

        public void PrepareForNewSelection(bool preserveExistingSelection = false, bool preserveCurrentGame = false)
        {
            // Keeping the game needs either flag plus a stored game; for example
            // preserveCurrentGame with no stored game still clears the selection.
            bool shouldPreserveSelection = preserveExistingSelection || preserveCurrentGame;
            isChangingExistingSelection = preserveExistingSelection;
            SearchBox.Visibility = Visibility.Visible;
            ServerSearchBox.Visibility = Visibility.Collapsed;
            SetSearchFrameVisible(true);
            PingServersButton.Visibility = Visibility.Collapsed;
            ResetGameSearchBox();
            ResetServerSearchBox();

            GameListView.Visibility = Visibility.Visible;
            ServerListView.Visibility = Visibility.Collapsed;
            // Runs while selectedGameContext is still set, so the old game is reselected quietly
            // before it may be cleared below.
            UpdateGamePage();
            isGameSelected = shouldPreserveSelection && selectedGameContext != null;
            // Clearing the server selection raises SelectionChanged, whose handler returns early
            // on null.
            ServerListView.SelectedItem = null;
            if (!isGameSelected)
            {
                GameListView.SelectedItem = null;
                selectedGameContext = null;
            }
            SelectGameText.Text = isChangingExistingSelection ? "تغییر بازی" : "انتخاب بازی";
            SelectServerText.Text = isChangingExistingSelection ? "تغییر سرور" : "انتخاب سرور";
            SetActiveSelectionTab(showGameTab: true);
        }

        public async Task<bool> PrepareForSavedGameServerSelectionAsync()
        {
            var savedServer = SecureServerStorage.LoadSelectedServer();
            // A saved entry counts only with positive ids and non-blank game and server names.
            bool hasSavedSelection = savedServer != null
                && savedServer.AppId > 0
                && savedServer.NodeId > 0
                && !string.IsNullOrWhiteSpace(savedServer.SelectedGameName)
                && !string.IsNullOrWhiteSpace(savedServer.SelectedServerName);
            if (!hasSavedSelection)
            {
                return false;
            }

            await EnsureGamesLoadedAsync();
            // Looks up by Id first and by name, ignoring case, second, so a renamed or renumbered
            // app can still match on one of the two.
            var savedGame = Games.FirstOrDefault(game => game.Id == savedServer.AppId)
                ?? Games.FirstOrDefault(game => string.Equals(game.Name, savedServer.SelectedGameName, StringComparison.OrdinalIgnoreCase));
            if (savedGame == null)
            {
                App.LogWarning($"Stored game selection was not found in apps list. AppId: {savedServer.AppId}, Game: {savedServer.SelectedGameName}");
                return false;
            }

            PrepareForNormalSelectionMode();
            ResetGameSearchBox();
            ResetServerSearchBox();
            suppressGameSelectionChanged = true;
            try
            {
                int savedGameIndex = Games.IndexOf(savedGame);
                // The saved game's index picks its page; index 120 gives 120 / 50 + 1 = page 3.
                currentGamePage = savedGameIndex >= 0 ? (savedGameIndex / PageSize) + 1 : 1;
                UpdateGamePage();
                ServerListView.SelectedItem = null;
                // Set while suppressed, so SelectGame is not triggered; ApplySelectedGame and an
                // awaited LoadServers follow instead.
                GameListView.SelectedItem = savedGame;
            }
            finally
            {
                // Reset to false rather than to an earlier value.
                suppressGameSelectionChanged = false;
            }

            ApplySelectedGame(savedGame);
            await LoadServers();
            // Returns true only after the saved game is shown and its servers are loaded; the
            // saved server itself is not reselected.
            return true;
        }

        private void SelectGameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the game tab reopens the game list and keeps the current game if one was
            // chosen.
            PrepareForNewSelection(preserveExistingSelection: isChangingExistingSelection, preserveCurrentGame: isGameSelected);
        }
        /// <summary>
        /// Stops repeated clicks from stacking more than one hint popup.
        /// </summary>
        private bool isToolTipVisible = false;
        private void SelectServerText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!isGameSelected)
            {
                // With no game chosen, a hint popup appears for 2 seconds and the tab does not
                // switch.
                if (!isToolTipVisible)
                {
                    isToolTipVisible = true;
                    var popup = new SelectServerPopup
                    {
                        Margin = new Thickness(-160, -445, 0, 0)
                    };
                    MainGrid.Children.Add(popup);

                    // بعد از 2 ثانیه حذف می‌شود
                    Task.Delay(2000).ContinueWith(_ =>
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MainGrid.Children.Remove(popup);
                            isToolTipVisible = false;
                        })));
                }
                return;
            }

            GameListView.Visibility = Visibility.Collapsed;
            ServerListView.Visibility = Visibility.Visible;
            SearchBox.Visibility = Visibility.Collapsed;
            ServerSearchBox.Visibility = Visibility.Collapsed;
            SetSearchFrameVisible(false);
            PingServersButton.Visibility = Visibility.Visible;
            ResetServerSearchBox();
            // Rebuilds the server list from the cache each time the server tab opens, which resets
            // any ping results shown.
            LoadServers();
            SetActiveSelectionTab(showGameTab: false);
        }

        private void SetActiveSelectionTab(bool showGameTab)
        {
            // New brushes and effects are made on every call; the active tab gets the accent fill
            // and a soft glow.
            var activeBrush = CreateFrozenBrush("#9563F6");
            var inactiveBrush = System.Windows.Media.Brushes.Transparent;
            var activeTextBrush = System.Windows.Media.Brushes.White;
            var inactiveTextBrush = CreateFrozenBrush("#A7ACCA");

            SelectGameTab.Background = showGameTab ? activeBrush : inactiveBrush;
            SelectServerTab.Background = showGameTab ? inactiveBrush : activeBrush;
            SelectGameText.Foreground = showGameTab ? activeTextBrush : inactiveTextBrush;
            SelectServerText.Foreground = showGameTab ? inactiveTextBrush : activeTextBrush;
            SelectGameTab.Effect = showGameTab
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#9563F6"),
                    ShadowDepth = 0,
                    BlurRadius = 10,
                    Opacity = 0.35
                }
                : null;
            SelectServerTab.Effect = showGameTab
                ? null
                : new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#9563F6"),
                    ShadowDepth = 0,
                    BlurRadius = 10,
                    Opacity = 0.35
                };
            SelectGameTab.Cursor = System.Windows.Input.Cursors.Hand;
            SelectServerTab.Cursor = isGameSelected ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            // The server tab is dimmed to 0.55 only while the game tab is active and no game has
            // been chosen.
            SelectServerTab.Opacity = isGameSelected || !showGameTab ? 1 : 0.55;
        }

        // مدل‌های داده
        public class Game
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Holds the string GameIconCache.GetOrCacheAsync returned, or the fallback when the
            /// game has no icon source.
            /// </summary>
            public string Image { get; set; }
        }

        public class ApiGame
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Icon { get; set; }
            /// <summary>
            /// Entries flagged as general are left out of Games but remain in apiGamesCache.
            /// </summary>
            [JsonProperty("is_general")]
            public bool IsGeneral { get; set; }
            public List<ApiNode> Nodes { get; set; }
        }

        public class ApiNode : INotifyPropertyChanged
        {
            public int Id { get; set; }

            /// <summary>
            /// Write-only: a positive "node_id" overwrites Id, while 0 or a missing value keeps
            /// "id". When both are present, whichever property is read last wins.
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
            /// LoadServers sets this to the owning game's Id, whatever the node JSON held.
            /// </summary>
            [JsonProperty("app_id")]
            public int AppId { get; set; }
            public string Name { get; set; }
            public string AppName { get; set; }
            public string AppImage { get; set; }
            /// <summary>
            /// After LoadServers this holds an image URI, not the raw country code.
            /// </summary>
            public string Country { get; set; }
            public string Address { get; set; }
            public string PingDisplay
            {
                get => pingDisplay;
                set
                {
                    pingDisplay = value;
                    OnPropertyChanged(nameof(PingDisplay));
                }
            }

            public System.Windows.Media.Brush PingBrush
            {
                get => pingBrush;
                set
                {
                    // Notifies only when the brush instance changes; PingDisplay notifies on every
                    // write.
                    if (Equals(pingBrush, value))
                    {
                        return;
                    }

                    pingBrush = value;
                    OnPropertyChanged(nameof(PingBrush));
                }
            }
            /// <summary>
            /// Same defaults that ResetPing writes back.
            /// </summary>
            private string pingDisplay = "...";
            private System.Windows.Media.Brush pingBrush = ServerPingDefaultBrush;

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            public void ResetPing()
            {
                PingDisplay = "...";
                PingBrush = ServerPingDefaultBrush;
            }

        }
        public class SelectedServerInfo
        {
            public int NodeId { get; set; }
            /// <summary>
            /// Copied from Game.Id when a server is chosen; the saved-state check requires it to be
            /// positive.
            /// </summary>
            public int AppId { get; set; } // شناسه بازی
            public string SelectedGameName { get; set; }
            public string SelectedServerName { get; set; }
            public string SelectedServerCountry { get; set; }
            public string SelectedServerAddress { get; set; }
            public string SelectedGameImage { get; set; }
        }
    }
}
