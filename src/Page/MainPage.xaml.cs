/*
 * Runs the dashboard window of a tunnel client. It starts, stops and restarts the connection
 * through ConnectionController and ConnectionSession, switches the visuals between connected,
 * connecting, disconnecting and disconnected, and shows a latency figure that refreshes on a
 * timer. A press on the power button or a console route request goes to PowerButtonMouseUpAsync or
 * ReconnectAsync, which call StartVerifiedAsync and then one of the Show*State methods. Several
 * pieces of state are shared: connectionStatsGeneration and isConnectedUiState let a ping refresh
 * that has gone stale drop its result, cancellationTokenSource is shared by the connect, reconnect
 * and stop paths, and a cached node address throttles API lookups. The window, Protocol and menu
 * events subscribed in the constructor are all unsubscribed in MainPage_Closed.
 */
using MelneVia;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using MelneVia.DorviRia;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using MelneVia.Page;
using System.Security.Principal;
using System.IO.Compression;
using System.ServiceProcess;
using CommunityToolkit.Mvvm.Input;
namespace MelneVia.Page {
    public partial class MainPage : Window {
        /// <summary>
        /// Used when a game or country image cannot be loaded, and passed to GameIconCache as its
        /// fallback. UpdateUIAsync compares a resolved icon against this value so that the fallback
        /// is never saved as the game image.
        /// </summary>
        private const string FallbackImageUri = "pack://application:,,,/Logo.ico";
        /// <summary>
        /// Timeout for the ICMP ping to the selected node. A reply that takes longer counts as a
        /// failure, and MeasureSelectedNodeIcmpLatencyAsync then returns -1.
        /// </summary>
        private const int IcmpPingTimeoutMs = 1500;
        /// <summary>
        /// Tick interval of connectionStatsTimer. A tick refreshes the ping only while the UI is in
        /// the connected state, WireSock is verified and the window is open.
        /// </summary>
        private const int ConnectionStatsRefreshIntervalMs = 4000;
        /// <summary>
        /// Upper bounds, both inclusive, used by GetPingStatusBrush: up to 80 ms is green, up to
        /// 150 ms is yellow and anything higher is red. For example, 95 ms falls in the yellow
        /// band.
        /// </summary>
        private const float GoodPingThresholdMs = 80f;
        private const float MediumPingThresholdMs = 150f;
        /// <summary>
        /// These brushes are static, so every instance of the page shares them. CreateFrozenBrush
        /// freezes each one, which makes it immutable and lets it be shared safely across instances
        /// and threads.
        /// </summary>
        private static readonly Brush StatsDefaultBrush = CreateFrozenBrush("#FFFFFFFF");
        private static readonly Brush StatsGreenBrush = CreateFrozenBrush("#FF46D66D");
        private static readonly Brush StatsYellowBrush = CreateFrozenBrush("#FFFFB800");
        private static readonly Brush StatsRedBrush = CreateFrozenBrush("#FFFF4D5A");
        /// <summary>
        /// Parses an ARGB hex string such as "#FF46D66D" into a SolidColorBrush and freezes it. The
        /// call throws on a malformed string, which would surface while the type is being
        /// initialized.
        /// </summary>
        private static Brush CreateFrozenBrush(string color)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Owns starting and stopping the transport. The page asks it for the current mode, whether
        /// a connect or stop action is running, and whether the transport process is really
        /// running.
        /// </summary>
        private readonly ConnectionController connectionController = new ConnectionController();
        /// <summary>
        /// Holds the storyboard that StartShadowAnimation runs, so that StopShadowAnimation can
        /// remove it from connecting.loadingc. It is null whenever no halo animation is running.
        /// </summary>
        private Storyboard connectionShadowAnimation;
        /// <summary>
        /// Status text shown when the power button is pressed without a complete server selection.
        /// PowerButtonMouseUpAsync writes it after ShowDisconnectedState, because that method sets
        /// its own text.
        /// </summary>
        private const string NoServerSelectionStatusText = ".لطفاً اول سرور و بازی رو انتخاب کنید";
        /// <summary>
        /// Static hook that points to HandleRequestLogout on the page constructed most recently.
        /// MainPage_Closed clears it only when it still targets that instance, so closing an older
        /// page does not remove a newer page's handler.
        /// </summary>
        public static Action RequestLogout;
        public bool backformain;

        /// <summary>
        /// Created on first use by EnsureConnectionStatsTimer and stopped by
        /// StopApplicationLatencyMonitor. The field is never set back to null, so the same timer is
        /// restarted each time.
        /// </summary>
        private DispatcherTimer connectionStatsTimer;
        /// <summary>
        /// Guards against overlapping refreshes. The timer tick and direct calls both enter
        /// RefreshConnectionStatsAsync, which returns at once while this flag is set. Because that
        /// method resumes on the UI thread, the flag is only touched there.
        /// </summary>
        private bool connectionStatsRefreshInProgress;
        /// <summary>
        /// True only between ShowConnectedState and the next call to another Show*State method,
        /// because SetConnectionStatsUiMode is the only writer. It is marked volatile because
        /// continuations of the ping work can read it.
        /// </summary>
        private volatile bool isConnectedUiState;
        /// <summary>
        /// Incremented on every call to SetConnectionStatsUiMode. Each refresh captures the value
        /// when it starts and discards its result if the value has changed since. For example, a
        /// refresh that captured 7 is dropped once a disconnect raises the value to 8. The
        /// unchecked increment wraps around at int.MaxValue instead of throwing.
        /// </summary>
        private int connectionStatsGeneration;
        /// <summary>
        /// The last latency text and brush that were shown. "..." is the placeholder meaning
        /// nothing has been measured yet. RefreshConnectionStatsAsync shows these values again when
        /// it runs while the connection is not connected and verified.
        /// </summary>
        private string lastValidPingText = "...";
        private Brush lastValidPingBrush = StatsDefaultBrush;
        /// <summary>
        /// Node address cached for the app and node ids below. The ids start at -1, which cannot
        /// match a complete selection because HasCompleteServerSelection requires both ids to be
        /// greater than zero.
        /// </summary>
        private string cachedSelectedNodeAddress;
        private int cachedSelectedNodeId = -1;
        private int cachedSelectedAppId = -1;
        /// <summary>
        /// Earliest UTC time at which another API lookup of a missing node address is allowed.
        /// DateTime.MinValue means a lookup may happen immediately.
        /// </summary>
        private DateTime nextSelectedNodeAddressRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Cancellation source for the connect attempt in progress. A new one is created for each
        /// attempt in PowerButtonMouseUpAsync and ReconnectAsync, and it is cancelled by a power
        /// press while connecting and by StopConsoleRouteFromPageAsync.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;


        /// <summary>
        /// Registers this window as Application.MainWindow and subscribes to window, Protocol, menu
        /// and application events, all of which MainPage_Closed undoes. StartApplication runs
        /// before the window has loaded, so IsDashboardOpenForStats is false at that point and the
        /// stats monitor really starts on Loaded or Activated.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            Application.Current.MainWindow = this;
            this.Loaded += MainPage_Loaded;
            Activated += MainPage_Activated;
            Deactivated += MainPage_Deactivated;
            StateChanged += MainPage_StateChanged;
            Closed += MainPage_Closed;
            Protocol.ConnectionStatusChanged += Protocol_ConnectionStatusChanged;
            StartApplication();
            Application.Current.Exit += Application_Exit;
            selectGameAndServerMenu.MenuClosed += SelectGameAndServerMenu_MenuClosed;
            consoleRouteMenu.MenuClosed += ConsoleRouteMenu_MenuClosed;
            consoleRouteMenu.ConnectRouteRequested += ConsoleRouteMenu_ConnectRouteRequested;
            consoleRouteMenu.DisconnectRouteRequested += ConsoleRouteMenu_DisconnectRouteRequested;
            SelectGameAndServerMenu.ServerUpdated += SelectGameAndServerMenu_ServerUpdated;
            // A server change made from the menu that asks for a connect is routed to Reconnect,
            // so the running transport is stopped and started again against the new target.
            SelectGameAndServerMenu.ServerChangeWithConnect += Reconnect;
            RequestLogout = HandleRequestLogout;
            UpdateUI();

            // Chooses the starting visual state from the real WireSock state. ShowConnectedState
            // sets isConnectedUiState before it starts the stats timer, so the timer is able to
            // start here.
            if (Protocol.IsWiresockConnectionVerified())
            {
                ShowConnectedState();
                App.LogInfo("Connection is active on startup");
            }
            else
            {
                ShowDisconnectedState();
                App.LogInfo("No active connection on startup");
            }
        }

        /// <summary>
        /// Protocol may raise this event from any thread. The handler ignores blank text, does
        /// nothing once the dispatcher is shutting down, and otherwise writes directly on the UI
        /// thread or queues the write with BeginInvoke.
        /// </summary>
        private void Protocol_ConnectionStatusChanged(string statusText)
        {
            if (string.IsNullOrWhiteSpace(statusText))
            {
                return;
            }

            try
            {
                if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                if (Dispatcher.CheckAccess())
                {
                    SetConnectionStatusText(statusText);
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() => SetConnectionStatusText(statusText)));
                }
            }
            catch (Exception ex)
            {
                // بحث وضعیت فقط UI است؛ آن را تأیید نهایی اتصال قرار ندهید
                App.LogIgnoredException("Connection status UI update failed", ex);
            }
        }

        private void SetConnectionStatusText(string statusText)
        {
            content12.Content = statusText;
            content12.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A selection is complete only when it is not null, both ids are greater than zero, and
        /// both the game name and the server name are non-blank. For example, AppId 5 with NodeId 0
        /// returns false.
        /// </summary>
        private static bool HasCompleteServerSelection(SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            return serverInfo != null
                && serverInfo.AppId > 0
                && serverInfo.NodeId > 0
                && !string.IsNullOrWhiteSpace(serverInfo.SelectedGameName)
                && !string.IsNullOrWhiteSpace(serverInfo.SelectedServerName);
        }

        /// <summary>
        /// The asynchronous exit work is handed to App.SafeFireAndForget instead of being awaited
        /// in the Exit handler.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            App.SafeFireAndForget(ApplicationExitAsync(sender, e), "Main page exit failed");
        }

        /// <summary>
        /// Stops the stats timer, then disconnects the SDK when either the connection is verified
        /// or an SDK session is still active. Either check alone is enough to trigger the
        /// disconnect.
        /// </summary>
        private async Task ApplicationExitAsync(object sender, ExitEventArgs e)
        {
            StopApplicationLatencyMonitor();

            if (Protocol.IsWiresockConnectionVerified() || Protocol.IsWiresockSdkSessionActive())
            {
                await Protocol.DisconnectWiresockSdkAsync();
            }
        }
        

        /// <summary>
        /// Raised at the very start of every power button press.
        /// </summary>
        public static event Action PowerButtonPressed;

        /// <summary>
        /// The session state is set first. SetConnectionStatsUiMode(true) must run before
        /// StartConnectionStatsTimer, because that method returns early while isConnectedUiState is
        /// false. The immediate refresh puts a ping on screen without waiting for the first
        /// 4-second tick.
        /// </summary>
        public void ShowConnectedState()
        {
            ConnectionSession.SetConnected(ResolveConnectionMode());
            SetConnectionStatsUiMode(true);

            content12.Content = "متصل"; // متن در حالت اتصال
            content12.Visibility = Visibility.Visible;
            content11.Visibility = Visibility.Visible;
            StopShadowAnimation(); // هاله افکت متوقف می شود

            // Both animations take opacity from 0 to 1 over one second. The collapsed elements
            // below are not rendered, so only the connected images, which are made visible, are
            // seen to fade in.
            DoubleAnimation fadeOutAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };

            DoubleAnimation fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };

            // شروع انیمیشن‌ها
            disconnected.BeginAnimation(OpacityProperty, fadeOutAnimation);
            disconnected1.BeginAnimation(OpacityProperty, fadeOutAnimation);
            connected.BeginAnimation(OpacityProperty, fadeInAnimation);
            connected1.BeginAnimation(OpacityProperty, fadeInAnimation);

            // تغییر تصاویر
            
            connected.Visibility = Visibility.Visible;
            connected1.Visibility = Visibility.Visible;
            connecting.Visibility = Visibility.Collapsed;
            connecting1.Visibility = Visibility.Collapsed;
            disconnected.Visibility = Visibility.Collapsed;
            disconnected1.Visibility = Visibility.Collapsed;
            // Starts the periodic timer and also fires one refresh right away. The task is
            // discarded because RefreshConnectionStatsAsync catches its own errors.
            StartConnectionStatsTimer();
            _ = RefreshConnectionStatsAsync();
            RefreshConsoleRouteMenuState();
            UpdateMainSelectionButtonVisibility();
            RefreshDiscordPresence("Connected to ");
        }

        /// <summary>
        /// Sets the session to disconnected, clears the connected UI flag, which also raises the
        /// generation and stops the timer, and resets the latency label to "...". The "off" status
        /// text is written here, so a caller that wants a different message has to set it after
        /// this call.
        /// </summary>
        private void ShowDisconnectedState()
        {
            ConnectionSession.SetDisconnected(ResolveConnectionMode());
            SetConnectionStatsUiMode(false);
            SetConnectionStatusText("خاموش");
            content11.Visibility = Visibility.Collapsed;
            StopApplicationLatencyMonitor();
            ResetConnectionStatsDisplay();
            StopShadowAnimation(); // هاله افکت متوقف می شود
            DoubleAnimation fadeOutAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };

            DoubleAnimation fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };

            // شروع انیمیشن‌ها
            connecting.BeginAnimation(OpacityProperty, fadeOutAnimation);
            connecting1.BeginAnimation(OpacityProperty, fadeOutAnimation);
            disconnected.BeginAnimation(OpacityProperty, fadeInAnimation);
            disconnected1.BeginAnimation(OpacityProperty, fadeInAnimation);

            // تغییر تصاویر
            connecting.Visibility = Visibility.Collapsed;
            connecting1.Visibility = Visibility.Collapsed;
            disconnected.Visibility = Visibility.Visible;
            disconnected1.Visibility = Visibility.Visible;
            connected.Visibility = Visibility.Collapsed;
            connected1.Visibility = Visibility.Collapsed;
            // Refreshes the console menu and the selection button so they match the session state
            // that was just set.
            RefreshConsoleRouteMenuState();
            UpdateMainSelectionButtonVisibility();
            // RefreshDiscordPresence shows "In Dashboard" whenever the transport is not running,
            // whatever prefix it is given.
            RefreshDiscordPresence("In Dashboard");
        }

        /// <summary>
        /// Passes true to RefreshConsoleRouteMenuState so the console menu shows a connecting state
        /// even before the session reports that it is busy.
        /// </summary>
        public void ShowConnectingState()
        {
            ConnectionSession.SetConnecting(ResolveConnectionMode()); // در حال اتصال
            SetConnectionStatsUiMode(false);

            content12.Content = "در حال اتصال..."; // متن در حالت اتصال
            content12.Visibility = Visibility.Visible;
            content11.Visibility = Visibility.Collapsed;
            ResetConnectionStatsDisplay();
            
            // The halo runs while connecting and disconnecting. ShowConnectedState and
            // ShowDisconnectedState stop it.
            StartShadowAnimation(); // فعال سازی هاله افکت

            DoubleAnimation fadeInAnimationConnecting = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };
            DoubleAnimation fadeOutAnimationConnected = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };

            // شروع انیمیشن‌ها
            connecting.BeginAnimation(OpacityProperty, fadeInAnimationConnecting);

            connecting1.BeginAnimation(OpacityProperty, fadeInAnimationConnecting);

            connected.BeginAnimation(OpacityProperty, fadeOutAnimationConnected);

            connected1.BeginAnimation(OpacityProperty, fadeOutAnimationConnected);


            
            disconnected.Visibility = Visibility.Collapsed;
            disconnected1.Visibility = Visibility.Collapsed;
            connected.Visibility = Visibility.Collapsed;
            connected1.Visibility = Visibility.Collapsed;
            connecting.Visibility = Visibility.Visible;
            connecting1.Visibility = Visibility.Visible;
            // The true argument forces the console menu into its connecting display for as long as
            // this state lasts.
            RefreshConsoleRouteMenuState(true);
            UpdateMainSelectionButtonVisibility();

            RefreshDiscordPresence("Connecting to ");
        }

        /// <summary>
        /// Uses the same connecting images and halo as ShowConnectingState. Only the session state,
        /// the status text and the presence prefix differ, and the console menu is refreshed
        /// without forcing the connecting flag.
        /// </summary>
        public void ShowDisconnectingState()
        {
            ConnectionSession.SetDisconnecting(ResolveConnectionMode());
            SetConnectionStatsUiMode(false);

            content12.Content = "در حال قطع اتصال..."; // متن در حالت قطع اتصال
            content12.Visibility = Visibility.Visible;
            content11.Visibility = Visibility.Collapsed;
            ResetConnectionStatsDisplay();
            
            StartShadowAnimation(); // فعال سازی هاله افکت
            DoubleAnimation fadeInAnimationConnecting = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };
            DoubleAnimation fadeOutAnimationConnected = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1)
            };

            // شروع انیمیشن‌ها
            connecting.BeginAnimation(OpacityProperty, fadeInAnimationConnecting);
            connecting1.BeginAnimation(OpacityProperty, fadeInAnimationConnecting);
            connected.BeginAnimation(OpacityProperty, fadeOutAnimationConnected);
            connected1.BeginAnimation(OpacityProperty, fadeOutAnimationConnected);
            // تغییر تصاویر
            
            disconnected.Visibility = Visibility.Collapsed;
            disconnected1.Visibility = Visibility.Collapsed;
            connected.Visibility = Visibility.Collapsed;
            connected1.Visibility = Visibility.Collapsed;
            connecting.Visibility = Visibility.Visible;
            connecting1.Visibility = Visibility.Visible;
            RefreshConsoleRouteMenuState();
            UpdateMainSelectionButtonVisibility();

            RefreshDiscordPresence("Disconnecting from ");
        }

        /// <summary>
        /// Chooses the presence text in three steps. If the transport is not running, it shows "In
        /// Dashboard". If the saved normal selection has no game name, it shows a fixed text.
        /// Otherwise it shows the prefix followed by the game name, so "Connecting to " and a game
        /// named X give "Connecting to X". A blank prefix becomes "Connected to ". The game name
        /// always comes from SecureServerStorage, even in console mode.
        /// </summary>
        private void RefreshDiscordPresence(string presencePrefix)
        {
            try
            {
                var app = Application.Current as App;
                if (app == null)
                {
                    return;
                }

                if (!ConnectionSession.Snapshot().IsTransportRunning)
                {
                    app.UpdateDiscordPresence("In Dashboard");
                    return;
                }

                var selectedServer = SecureServerStorage.LoadSelectedServer();
                var currentGameName = selectedServer?.SelectedGameName;

                if (string.IsNullOrWhiteSpace(currentGameName))
                {
                    app.UpdateDiscordPresence("Connected to DorviRia");
                    return;
                }

                var safePresencePrefix = string.IsNullOrWhiteSpace(presencePrefix)
                    ? "Connected to "
                    : presencePrefix;
                app.UpdateDiscordPresence(safePresencePrefix + currentGameName);
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to refresh Discord presence from main page", ex);
            }
        }

        /// <summary>
        /// Stops any earlier halo first so two storyboards never stack. The halo rotates the drop
        /// shadow's Direction from 0 to 360 every 2.4 s and pulses its Opacity between 0.22 and
        /// 0.52 every 0.9 s, both without end. Begin is called with isControllable set to true so
        /// that Remove can stop it later.
        /// </summary>
        public void StartShadowAnimation()
        {
            StopShadowAnimation();

            var rotateAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(2.4),
                RepeatBehavior = RepeatBehavior.Forever
            };
            // This property path requires the Effect of connecting.loadingc to be a
            // DropShadowEffect.
            Storyboard.SetTargetProperty(rotateAnimation,
                new PropertyPath("(Rectangle.Effect).(DropShadowEffect.Direction)"));

            var opacityAnimation = new DoubleAnimation
            {
                From = 0.22,
                To = 0.52,
                Duration = TimeSpan.FromSeconds(0.9),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTargetProperty(opacityAnimation,
                new PropertyPath("(Rectangle.Effect).(DropShadowEffect.Opacity)"));

            connectionShadowAnimation = new Storyboard();
            connectionShadowAnimation.Children.Add(rotateAnimation);
            connectionShadowAnimation.Children.Add(opacityAnimation);
            connectionShadowAnimation.Begin(connecting.loadingc, HandoffBehavior.SnapshotAndReplace, true);
        }

        /// <summary>
        /// Removes the storyboard from its target and logs an InvalidOperationException if removal
        /// fails. The field is cleared in finally, so a failed removal is not retried on later
        /// calls.
        /// </summary>
        private void StopShadowAnimation()
        {
            if (connectionShadowAnimation == null)
            {
                return;
            }

            try
            {
                connectionShadowAnimation.Remove(connecting.loadingc);
            }
            catch (InvalidOperationException ex)
            {
                App.LogIgnoredException("Failed to stop connection shadow animation", ex);
            }
            finally
            {
                connectionShadowAnimation = null;
            }
        }



        /// <summary>
        /// Opens UserInfo 444 px to the right of this window and then fades this window out over
        /// zero seconds. The zero-length animation completes almost at once, and its Completed
        /// handler closes this page. The page stays disabled until then so that no second click can
        /// land on it.
        /// </summary>
        private void Info(object sender, MouseButtonEventArgs e)
        {
            backformain = true;

            this.IsEnabled = false;
            var userInfo = new UserInfo();
            userInfo.Left = this.Left + 444;
            userInfo.Top = this.Top;
            userInfo.Loaded += UserInfo_Loaded;
            userInfo.Show();
            var fadeOutMainPage = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0));
            fadeOutMainPage.Completed += (s, _) =>
            {
                this.Close();
                this.IsEnabled = true;
            };
            this.BeginAnimation(OpacityProperty, fadeOutMainPage);
        }

        private void UserInfo_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeInUserInfo = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0));
            ((UserInfo)sender).BeginAnimation(OpacityProperty, fadeInUserInfo);
        }
        /// <summary>
        /// Logout takes two presses. The first sets this flag and shows the confirmation popups for
        /// 5 seconds, and a second press within that time performs the logout.
        /// </summary>
        public static bool isLogoutConfirmationPending = false;
        /// <summary>
        /// Blocks a second logout from starting while one is running. It stays true when the page
        /// moves on to the login window, because this page is closing at that point.
        /// </summary>
        public static bool LogoutProcessActive { get; set; }

        public void Logout(object sender, MouseButtonEventArgs e)
        {
            App.SafeFireAndForget(LogoutAsync(sender, e), "Logout failed");
        }

        /// <summary>
        /// If a verified connection exists, it is disconnected before the sign-out request is sent.
        /// A success status deletes the stored token and opens the login window. A failure status
        /// or an exception only logs, and the finally block re-enables the page and clears both
        /// flags so the user can try again.
        /// </summary>
        private async Task LogoutAsync(object sender, MouseButtonEventArgs e)
        {
            if (LogoutProcessActive)
            {
                App.LogWarning("Logout process already in progress");
                return;
            }

            if (isLogoutConfirmationPending)
            {
                this.IsEnabled = false;
                LogoutProcessActive = true;
                bool movingToLoginWindow = false;
                App.LogInfo("Logout process started");
                if (Protocol.IsWiresockConnectionVerified())
                {
                    await DisconnectWiresock();
                    App.LogInfo("Connection disconnected during logout");
                }
                // The sign-out request is sent with the current token and a 20-second timeout.
                string url = $"{Config.ApiBaseUrl}/api/auth/signout/";
                try
                {
                    using (HttpResponseMessage response = await DorviRiaApiClient.PostAuthorizedAsync(
                        url,
                        LoginWindow.Token,
                        null,
                        new TimeSpan(0, 0, 20)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            App.LogInfo("Logout completed successfully");
                            LoginWindow.DeleteSecureData("Token");
                            var loginWindow = new LoginWindow();
                            loginWindow.Left = this.Left + 444;
                            loginWindow.Top = this.Top;

                            // The login window becomes the application's main window before this
                            // page closes, so MainWindow never points at a closed window.
                            Application.Current.MainWindow = loginWindow;

                            loginWindow.Loaded += LoginWindow_Loaded;
                            // Tells the finally block to leave LogoutProcessActive set while this
                            // page closes.
                            movingToLoginWindow = true;
                            loginWindow.Show();
                            var fadeOutMainPage = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0));
                            fadeOutMainPage.Completed += (s, _) =>
                            {
                                this.Close();

                            };

                            this.BeginAnimation(OpacityProperty, fadeOutMainPage);
                        }
                        else
                        {
                            string errorContent = await response.Content.ReadAsStringAsync();
                            App.LogError($"Logout failed with status code: {response.StatusCode} - {errorContent}", null);

                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogError("Logout process error: " + ex.Message, null);
                    

                }
                finally
                {
                    this.IsEnabled = true;
                    if (!movingToLoginWindow)
                    {
                        LogoutProcessActive = false;
                        isLogoutConfirmationPending = false;
                    }
                }
            }
            else
            {
                // First press: show the confirmation popups, wait 5 seconds, then hide them and
                // clear the pending flag again.
                isLogoutConfirmationPending = true;
                logoutpopup.Visibility = Visibility.Visible;
                logoutpopup2.Visibility = Visibility.Visible;
                await Task.Delay(TimeSpan.FromSeconds(5));
                logoutpopup.Visibility = Visibility.Collapsed;
                logoutpopup2.Visibility = Visibility.Collapsed;
                isLogoutConfirmationPending = false;
            }
        }
        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var fadeInLoginForm = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0));
            ((LoginWindow)sender).BeginAnimation(OpacityProperty, fadeInLoginForm);
        }

        /// <summary>
        /// Moves the window by the drag delta so the user can drag the borderless window.
        /// </summary>
        private void DraggableThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Left += e.HorizontalChange;
            Top += e.VerticalChange;
        }
        /// <summary>
        /// Set to true by CloseWindow when every application window is hidden.
        /// </summary>
        public static bool IsFormHidden
        {
            get { return _isFormHidden; }
            set { _isFormHidden = value; }
        }
        private static bool _isFormHidden = false;

        /// <summary>
        /// Hides every application window instead of closing it, so the process and any connection
        /// keep running. It also stops the stats timer.
        /// </summary>
        private void CloseWindow(object sender, MouseButtonEventArgs e)
        {
            StopApplicationLatencyMonitor();
            IsFormHidden = true;
            foreach (Window window in Application.Current.Windows)
            {
                window.Hide();
            }
        }

        public void MinimizeWindow(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// ImageCountry and Names are static values that Maingrid_Loaded uses to fill in the server
        /// label and the country flag.
        /// </summary>
        public static string ImageCountry
        {
            get { return _imageCountry; }
            set { _imageCountry = value; }
        }
        private static string _imageCountry;
        public static string Names
        {
            get { return _names; }
            set { _names = value; }
        }
        private static string _names;
        /// <summary>
        /// Joins the motherboard, disk and CPU serials in that order, hashes the UTF-8 bytes with
        /// MD5, and returns the 16-byte hash as 32 uppercase hex characters. A part that cannot be
        /// read adds an empty string. Changing the order of the parts changes the identifier, and
        /// any exception returns an empty string.
        /// </summary>
        public static string GetHardwareSerial()
        {
            try
            {
                string motherboardSerial = GetMotherboardSerialNumber();
                string hardDriveSerial = GetHardDriveSerialNumber();
                string cpuSerial = GetCpuSerialNumber();
                string combinedHardwareInfo = motherboardSerial + hardDriveSerial + cpuSerial;

                byte[] inputBytes = Encoding.UTF8.GetBytes(combinedHardwareInfo);
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hashBytes = md5.ComputeHash(inputBytes);
                    StringBuilder hashString = new StringBuilder();
                    foreach (byte hashByte in hashBytes)
                    {
                        hashString.Append(hashByte.ToString("X2"));
                    }
                    return hashString.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }



        /// <summary>
        /// Takes the serial of the first fixed disk that WMI returns, so when there are several
        /// disks the WMI order decides which one is used. A null SerialNumber makes ToString throw,
        /// and the exception is logged so the method returns an empty string.
        /// </summary>
        public static string GetHardDriveSerialNumber()
        {
            string hardDriveSerial = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'");
                foreach (ManagementObject drive in searcher.Get())
                {
                    hardDriveSerial = drive["SerialNumber"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read hard drive serial", ex);
            }
            return hardDriveSerial;
        }

        /// <summary>
        /// Returns the ProcessorId of the first processor WMI returns, or an empty string when the
        /// query or the read fails.
        /// </summary>
        public static string GetCpuSerialNumber()
        {
            string cpuSerial = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementObject cpu in searcher.Get())
                {
                    cpuSerial = cpu["ProcessorId"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read CPU serial", ex);
            }
            return cpuSerial;
        }

        /// <summary>
        /// Returns the serial of the first baseboard WMI returns, or an empty string on any
        /// failure.
        /// </summary>
        public static string GetMotherboardSerialNumber()
        {
            string motherboardSerial = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (ManagementObject board in searcher.Get())
                {
                    motherboardSerial = board["SerialNumber"].ToString();
                    break;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read motherboard serial", ex);
            }
            return motherboardSerial;
        }

        /// <summary>
        /// Deletes the file only if it exists. Any failure, such as the file being locked or access
        /// being denied, is logged and not passed on.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException($"Failed to delete file '{filePath}'", ex);
            }
        }

        /// <summary>
        /// Disconnects through the SDK, then marks WireSock as not running and shows the
        /// disconnected state. If the SDK call throws, the UI is not switched and the error is only
        /// logged.
        /// </summary>
        public async Task DisconnectWiresock()
        {
            try
            {
                App.LogInfo("Connection disconnection process started");
                // قطع اتصال از طریق SDK داخلی WireSock
                await Protocol.DisconnectWiresockSdkAsync();
                Protocol.IsWiresockRunning = false;
                // تغییر وضعیت به قطع شده
                ShowDisconnectedState();
                App.LogInfo("Connection successfully disconnected");
            }
            catch (Exception ex)
            {
                App.LogError("Connection disconnection error: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Clips MainBorder to a rounded rectangle sized from its actual size at load time. The
        /// clip does not follow later resizes.
        /// </summary>
        private void Maingrid_Loaded(object sender, RoutedEventArgs e)
        {
            // ایجاد جغرافیای مستطیل با گوشه‌های گرد
            MainBorder.Clip = new RectangleGeometry
            {
                Rect = new Rect(0, 0, MainBorder.ActualWidth, MainBorder.ActualHeight),
                RadiusX = 24, // شعاع گوشه‌های گرد در جهت افقی
                RadiusY = 24  // شعاع گوشه‌های گرد در جهت عمودی
            };
            // ست کردن اطلاعات
            if (!string.IsNullOrWhiteSpace(Names))
            {
                content18.Content = Names;
                imagecon.Source = LoadImageSourceOrFallback(ImageCountry);
                imagecon.Visibility = Visibility.Visible;

            }

        }
        /// <summary>
        /// Runs from the constructor, when the window is not loaded yet, so the stats check inside
        /// does nothing at that point.
        /// </summary>
        private void StartApplication()
        {
            ResumeConnectionStatsMonitorIfOpen();
        }

        /// <summary>
        /// Creates the timer once, on this window's dispatcher at Background priority, so its ticks
        /// run on the UI thread below input and rendering work.
        /// </summary>
        private void EnsureConnectionStatsTimer()
        {
            if (connectionStatsTimer != null)
            {
                return;
            }

            connectionStatsTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            connectionStatsTimer.Interval = TimeSpan.FromMilliseconds(ConnectionStatsRefreshIntervalMs);
            connectionStatsTimer.Tick += ConnectionStatsTimer_Tick;
        }

        /// <summary>
        /// Does nothing unless the UI is in the connected state. Calling it again while the timer
        /// is already running has no effect.
        /// </summary>
        private void StartConnectionStatsTimer()
        {
            try
            {
                if (!isConnectedUiState)
                {
                    return;
                }

                EnsureConnectionStatsTimer();
                if (!connectionStatsTimer.IsEnabled)
                {
                    connectionStatsTimer.Start();
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to start connection stats timer", ex);
            }
        }

        /// <summary>
        /// Only stops the timer and keeps it, so StartConnectionStatsTimer can start it again
        /// later.
        /// </summary>
        private void StopApplicationLatencyMonitor()
        {
            try
            {
                connectionStatsTimer?.Stop();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to stop connection stats timer", ex);
            }
        }

        /// <summary>
        /// Raising the generation on every call, in both directions, invalidates any refresh that
        /// is still in flight. Leaving the connected mode also stops the timer.
        /// </summary>
        private void SetConnectionStatsUiMode(bool isConnected)
        {
            isConnectedUiState = isConnected;
            connectionStatsGeneration = unchecked(connectionStatsGeneration + 1);

            if (!isConnected)
            {
                StopApplicationLatencyMonitor();
            }
        }

        private ConnectionMode ResolveConnectionMode()
        {
            return connectionController.CurrentMode;
        }

        private bool IsConnectionActionActive()
        {
            return connectionController.IsActionActive();
        }

        private void MarkNormalDisconnectedState()
        {
            ConnectionSession.ResetToNormalDisconnected();
        }

        /// <summary>
        /// A refresh is current only if no mode change has happened since it started, the UI is
        /// still connected, and the dashboard is open. For example, a refresh that started at
        /// generation 7 fails this check after a disconnect moves the generation to 8.
        /// </summary>
        private bool IsConnectionStatsRefreshCurrent(int generation)
        {
            return generation == Volatile.Read(ref connectionStatsGeneration)
                && isConnectedUiState
                && IsDashboardOpenForStats();
        }


        /// <summary>
        /// Starts the timer and fires an immediate refresh, but only when the window is loaded,
        /// visible and not minimized. The timer start is still skipped when the UI is not
        /// connected.
        /// </summary>
        private void ResumeConnectionStatsMonitorIfOpen()
        {
            if (!IsDashboardOpenForStats())
            {
                return;
            }

            StartConnectionStatsTimer();
            _ = RefreshConnectionStatsAsync();
        }

        /// <summary>
        /// The dashboard counts as open when it is loaded, visible and not minimized. Hiding it
        /// through CloseWindow makes IsVisible false, which pauses the stats work.
        /// </summary>
        private bool IsDashboardOpenForStats()
        {
            try
            {
                return IsLoaded
                       && IsVisible
                       && WindowState != WindowState.Minimized;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to resolve dashboard visibility for stats", ex);
                return false;
            }
        }

        /// <summary>
        /// Starts the stats monitor once the window has loaded, which the constructor could not do,
        /// and starts a DNS warmup for the app domains in the background.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            ResumeConnectionStatsMonitorIfOpen();
            App.SafeFireAndForget(
                WarmupAllApplicationDomainsOnStartupAsync(),
                "Startup app-wide DNS warmup failed");
        }

        /// <summary>
        /// Fetches the app list with the saved token, which may be renewed, and a 20-second
        /// timeout, then hands the raw JSON to AppDnsFallback. ConfigureAwait(false) is used
        /// because nothing here touches the UI. A failure status is logged and skipped.
        /// </summary>
        private async Task WarmupAllApplicationDomainsOnStartupAsync()
        {
            try
            {
                using (HttpResponseMessage response = await DorviRiaApiClient.GetWithSavedTokenRenewAsync(
                    $"{Config.ApiBaseUrl}/api/tunnel/apps/",
                    new TimeSpan(0, 0, 20))
                    .ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        App.LogWarning(
                            $"Startup app-wide DNS warmup skipped. API status: {(int)response.StatusCode}");
                        return;
                    }

                    string apiResponse = await response.Content.ReadAsStringAsync()
                        .ConfigureAwait(false);
                    await AppDnsFallback.WarmupDomainsFromJsonAsync(apiResponse)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException(
                    "Startup app-wide DNS warmup failed",
                    ex);
            }
        }

        /// <summary>
        /// Activation and deactivation both only resume the monitor. Losing focus does not pause
        /// the stats because the window is still visible.
        /// </summary>
        private void MainPage_Activated(object sender, EventArgs e)
        {
            ResumeConnectionStatsMonitorIfOpen();
        }

        private void MainPage_Deactivated(object sender, EventArgs e)
        {
            ResumeConnectionStatsMonitorIfOpen();
        }

        /// <summary>
        /// Minimizing stops the timer, and restoring the window resumes it together with an
        /// immediate refresh.
        /// </summary>
        private void MainPage_StateChanged(object sender, EventArgs e)
        {
            if (IsDashboardOpenForStats())
            {
                ResumeConnectionStatsMonitorIfOpen();
            }
            else
            {
                StopApplicationLatencyMonitor();
            }
        }

        /// <summary>
        /// Removes every subscription made in the constructor. The static events on Protocol and
        /// SelectGameAndServerMenu would otherwise keep this closed window alive and keep sending
        /// it calls.
        /// </summary>
        private void MainPage_Closed(object sender, EventArgs e)
        {
            StopShadowAnimation();
            Protocol.ConnectionStatusChanged -= Protocol_ConnectionStatusChanged;
            Application.Current.Exit -= Application_Exit;
            SelectGameAndServerMenu.ServerUpdated -= SelectGameAndServerMenu_ServerUpdated;
            SelectGameAndServerMenu.ServerChangeWithConnect -= Reconnect;
            selectGameAndServerMenu.MenuClosed -= SelectGameAndServerMenu_MenuClosed;
            consoleRouteMenu.MenuClosed -= ConsoleRouteMenu_MenuClosed;
            consoleRouteMenu.ConnectRouteRequested -= ConsoleRouteMenu_ConnectRouteRequested;
            consoleRouteMenu.DisconnectRouteRequested -= ConsoleRouteMenu_DisconnectRouteRequested;

            if (ReferenceEquals(RequestLogout?.Target, this))
            {
                RequestLogout = null;
            }

            StopApplicationLatencyMonitor();
        }


        /// <summary>
        /// Track whether the game and server menu and the console route menu are open. The hide
        /// methods also check each menu's Visibility, so a stale flag cannot leave a menu on
        /// screen.
        /// </summary>
        private bool isMenuOpen;
        private bool isConsoleMenuOpen;
        
        private void SelectGameAndServerMenu_MenuClosed()
        {
            isMenuOpen = false;
        }

        /// <summary>
        /// After the saved server changes, refreshes the selection button text and the server and
        /// game display.
        /// </summary>
        private void SelectGameAndServerMenu_ServerUpdated()
        {
            UpdateMainSelectionButtonVisibility();
            UpdateUI();
        }

        private void ConsoleRouteMenu_MenuClosed()
        {
            HideConsoleRouteMenu();
        }

        private void ConsoleRouteMenu_DisconnectRouteRequested()
        {
            App.SafeFireAndForget(ConsoleRouteMenuDisconnectRouteRequestedAsync(), "Console route disconnect request failed");
        }

        /// <summary>
        /// Ignores the request when the session is not in console mode. Otherwise it stops the
        /// route and shows the "off" text.
        /// </summary>
        private async Task ConsoleRouteMenuDisconnectRouteRequestedAsync()
        {
            if (!ConnectionSession.Snapshot().IsConsoleMode)
            {
                App.LogWarning("Console route disconnect ignored because the active connection is not console mode");
                RefreshConsoleRouteMenuState();
                return;
            }

            await StopConsoleRouteFromPageAsync(
                "Console route disconnected from console page",
                "خاموش");
        }

        /// <summary>
        /// Returns if the session is not in console mode or is already disconnecting. It cancels
        /// any connect attempt in progress and stops the transport only when something is running
        /// or busy. With disableConsoleRoute left at true, the console route settings are turned
        /// off so the next connect uses the normal selection. The main controls stay disabled until
        /// the finally block runs.
        /// </summary>
        private async Task StopConsoleRouteFromPageAsync(
            string logMessage,
            string statusText,
            bool disableConsoleRoute = true)
        {
            var session = ConnectionSession.Snapshot();
            if (!session.IsConsoleMode)
            {
                App.LogWarning("Console route stop ignored because the active connection is not console mode");
                RefreshConsoleRouteMenuState();
                return;
            }

            if (session.State == ConnectionState.Disconnecting)
            {
                return;
            }

            SetMainControlsEnabled(false);
            try
            {
                cancellationTokenSource?.Cancel();

                var currentSession = ConnectionSession.Snapshot();
                // Re-reads the session after the cancel, because cancelling can change its state.
                // Nothing is stopped when neither the process, the session nor the transport
                // reports activity.
                if (IsProcessActuallyRunning() || currentSession.IsBusy || currentSession.IsTransportRunning)
                {
                    ShowDisconnectingState();
                    await StopAllConnections();
                }

                if (disableConsoleRoute)
                {
                    ConsoleRouteSettings.Disable();
                }

                UpdateUI();
                UpdateMainSelectionButtonVisibility();
                ShowDisconnectedState();
                // The caller's status text is written after ShowDisconnectedState, which would otherwise
                // leave its own "off" text.
                SetConnectionStatusText(statusText);
                RefreshConsoleRouteMenuState();
                ConnectionNotificationService.Disconnected();
                App.LogInfo(logMessage);
            }
            finally
            {
                SetMainControlsEnabled(true);
            }
        }

        private void ConsoleRouteMenu_ConnectRouteRequested()
        {
            App.SafeFireAndForget(ConsoleRouteMenuConnectRouteRequestedAsync(), "Console connect request failed");
        }

        /// <summary>
        /// Checks run in this order: no other connect or stop action may be running, Windows
        /// Hotspot must be on (if it is off, the route is also disabled), and a console server must
        /// be selected. The route is then enabled and the menu is shown in its connecting state. An
        /// existing connection goes through Reconnect so it switches over to the console route.
        /// Otherwise a power press is queued.
        /// </summary>
        private async Task ConsoleRouteMenuConnectRouteRequestedAsync()
        {
            if (IsConnectionActionActive())
            {
                App.LogWarning("Console request ignored because another connection action is active");
                RefreshConsoleRouteMenuState();
                return;
            }

            if (!ConsoleRouteMenu.IsWindowsHotspotEnabled())
            {
                ConsoleRouteSettings.Disable();
                RefreshConsoleRouteMenuState();
                SetConnectionStatusText("هات‌اسپات خاموش است");
                App.LogWarning("Console request blocked because Windows Hotspot is off");
                return;
            }

            if (ConsoleRouteSettings.GetSelectedServer() == null)
            {
                RefreshConsoleRouteMenuState();
                SetConnectionStatusText("سرور کنسول را انتخاب کنید");
                App.LogWarning("Console request ignored because no console server is selected");
                return;
            }

            ConsoleRouteSettings.Enable();
            UpdateUI();
            RefreshConsoleRouteMenuState(true);
            ShowConsoleRouteMenu();
            SetConnectionStatusText("شروع اتصال");
            App.LogInfo("Console connection requested with selected hidden Console app server");

            var session = ConnectionSession.Snapshot();
            if (session.IsTransportRunning || isConnectedUiState || Protocol.IsWiresockConnectionVerified())
            {
                Reconnect();
                return;
            }

            // The queued call checks IsConnectionActionActive again, because another action may
            // start before this Background-priority work runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsConnectionActionActive())
                {
                    return;
                }

                PowerButton_MouseUp(null, null);
            }), DispatcherPriority.Background);
        }

        private void HandleRequestLogout()
        {
            Logout(null, null);
        }

        /// <summary>
        /// The tick handler hands the asynchronous work to App.SafeFireAndForget, so an exception
        /// in it does not reach the dispatcher.
        /// </summary>
        private void ConnectionStatsTimer_Tick(object sender, EventArgs e)
        {
            App.SafeFireAndForget(ConnectionStatsTimerTickAsync(sender, e), "Connection stats timer failed");
        }

        /// <summary>
        /// Skips the refresh unless the UI is connected, WireSock is verified, and the dashboard is
        /// open.
        /// </summary>
        private async Task ConnectionStatsTimerTickAsync(object sender, EventArgs e)
        {
            if (!IsConnectedAndVerified())
            {
                return;
            }

            if (!IsDashboardOpenForStats())
            {
                return;
            }

            await RefreshConnectionStatsAsync();
        }

        private bool IsConnectedAndVerified()
        {
            if (!isConnectedUiState)
            {
                return false;
            }

            return Protocol.IsWiresockConnectionVerified();
        }

        /// <summary>
        /// Returns early while another refresh is running or while the dashboard is not open. It
        /// captures the generation first, and every UI write is tagged with it. When the connection
        /// is not connected and verified, the last valid values are shown again. ICMP to the node
        /// is preferred, and the tunnel RTT is used when ICMP returns -1. ConfigureAwait(true)
        /// brings the continuation back to the UI thread, which the flag and the label need.
        /// </summary>
        private async Task RefreshConnectionStatsAsync()
        {
            if (connectionStatsRefreshInProgress || !IsDashboardOpenForStats())
            {
                return;
            }

            int refreshGeneration = Volatile.Read(ref connectionStatsGeneration);
            connectionStatsRefreshInProgress = true;
            try
            {
                if (!isConnectedUiState || !Protocol.IsWiresockConnectionVerified())
                {
                    UpdateConnectionStatsResult(lastValidPingText, lastValidPingBrush, refreshGeneration);
                    return;
                }

                Protocol.TryGetWiresockConnectionStats(out float tunnelRttMs, out float _);
                float measuredLatencyMs = await MeasureSelectedNodeIcmpLatencyAsync().ConfigureAwait(true);
                // For example, an ICMP result of -1 with a tunnel RTT of 42 gives 42, shown as "42
                // MS" in green. When both values are negative, the label shows "-1" in red.
                float latencyMs = measuredLatencyMs >= 0f ? measuredLatencyMs : tunnelRttMs;

                // Checked again after the await, because the user may have disconnected or the
                // verification may have dropped while the ping was running.
                if (!IsConnectionStatsRefreshCurrent(refreshGeneration)
                    || !Protocol.IsWiresockConnectionVerified())
                {
                    return;
                }

                // For a negative latency, GetPingStatusBrush returns the default brush, so the
                // brush is switched to red here to match the "-1" text.
                Brush latencyBrush = GetPingStatusBrush(latencyMs);
                string latencyResult = ResolveStablePingText(latencyMs, latencyBrush);
                if (latencyMs < 0f)
                {
                    latencyBrush = StatsRedBrush;
                }

                UpdateConnectionStatsResult(latencyResult, latencyBrush, refreshGeneration);
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Connection stats refresh failed", ex);
                if (IsConnectionStatsRefreshCurrent(refreshGeneration))
                {
                    // On an exception, "-1" is shown in red, but only if this refresh is still
                    // current.
                    UpdateConnectionStatsResult("-1", StatsRedBrush, refreshGeneration);
                }
            }
            finally
            {
                connectionStatsRefreshInProgress = false;
            }
        }

        /// <summary>
        /// A finite, non-negative value becomes the new last valid text and brush. Anything else
        /// stores "-1" in red, which replaces an earlier good value. The next refresh that finds
        /// the connection not verified then shows this value again.
        /// </summary>
        private string ResolveStablePingText(float latencyMs, Brush latencyBrush)
        {
            if (!float.IsNaN(latencyMs) && !float.IsInfinity(latencyMs) && latencyMs >= 0f)
            {
                lastValidPingText = FormatPing(latencyMs);
                lastValidPingBrush = latencyBrush ?? StatsDefaultBrush;
                return lastValidPingText;
            }

            lastValidPingText = "-1";
            lastValidPingBrush = StatsRedBrush;
            return lastValidPingText;
        }

        /// <summary>
        /// Resolves the host of the active node and sends one ping to it, returning the round-trip
        /// time in milliseconds, for example 35. It returns -1 when there is no host, when the
        /// status is not Success, when the reply has no address, when the reply comes from a
        /// loopback address, or when any exception occurs.
        /// </summary>
        private async Task<float> MeasureSelectedNodeIcmpLatencyAsync()
        {
            try
            {
                var serverInfo = GetActiveServerInfoForIcmp();
                var nodeAddress = await GetSelectedNodeAddressForIcmpAsync(serverInfo)
                    .ConfigureAwait(false);
                var pingHost = await ResolvePingHostForIcmpAsync(serverInfo, nodeAddress)
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(pingHost))
                {
                    return -1f;
                }

                using (var ping = new Ping())
                {
                    PingReply reply = await ping.SendPingAsync(pingHost, IcmpPingTimeoutMs)
                        .ConfigureAwait(false);
                    // A reply from a loopback address does not measure the remote node, so it is
                    // treated as a failure.
                    if (reply.Status != IPStatus.Success
                        || reply.Address == null
                        || IPAddress.IsLoopback(reply.Address))
                    {
                        return -1f;
                    }

                    return reply.RoundtripTime;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("ICMP latency measurement failed", ex);
                return -1f;
            }
        }

        /// <summary>
        /// Uses the console server while the session is in console mode. This differs from
        /// GetActiveConnectionServerInfo, which checks ConsoleRouteSettings.IsEnabled instead.
        /// </summary>
        private static SelectGameAndServerMenu.SelectedServerInfo GetActiveServerInfoForIcmp()
        {
            var consoleServer = ConsoleRouteSettings.GetSelectedServer();
            if (ConnectionSession.IsConsoleMode && consoleServer != null)
            {
                return consoleServer;
            }

            return SecureServerStorage.LoadSelectedServer();
        }

        /// <summary>
        /// An IP literal is returned as it is. A domain is resolved through AppDnsFallback with a
        /// 2.2-second cap, and the host part of the result is returned. On a timeout, a failure or
        /// a blank result, the domain itself is returned, and Ping then resolves it on its own.
        /// </summary>
        private async Task<string> ResolvePingHostForIcmpAsync(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo,
            string nodeAddress)
        {
            string nodeHost = ExtractPingHost(nodeAddress);
            if (string.IsNullOrWhiteSpace(nodeHost))
            {
                return null;
            }

            if (IsIpAddress(nodeHost))
            {
                return nodeHost;
            }

            using (var resolveCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2200)))
            {
                try
                {
                    string resolved = await AppDnsFallback
                        .ResolveAddressForAppAsync(nodeAddress, resolveCts.Token)
                        .ConfigureAwait(false);
                    string resolvedHost = ExtractPingHost(resolved ?? nodeAddress);
                    if (!string.IsNullOrWhiteSpace(resolvedHost))
                    {
                        return resolvedHost;
                    }
                }
                catch (OperationCanceledException)
                {
                    App.LogWarning(
                        "ICMP latency DNS resolve timed out for node address " + nodeAddress + ".");
                }
                catch (Exception ex)
                {
                    App.LogWarning(
                        "ICMP latency DNS resolve failed for node address " + nodeAddress + ": "
                        + ex.Message);
                }
            }

            // Keep using the selected node domain for ICMP.
            return nodeHost;
        }

        private static bool IsIpAddress(string host)
        {
            return !string.IsNullOrWhiteSpace(host) && IPAddress.TryParse(host, out IPAddress _);
        }

        /// <summary>
        /// The cache is keyed by app id and node id. A new pair resets the cache and the cooldown,
        /// and an empty cache is filled from the address saved with the selection. For example,
        /// switching from node 9 to node 10 of app 3 replaces the cached address. Only when no
        /// address is known is the API asked, and at most once per cooldown period.
        /// </summary>
        private async Task<string> GetSelectedNodeAddressForIcmpAsync(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            if (serverInfo == null)
            {
                return null;
            }

            if (cachedSelectedAppId != serverInfo.AppId || cachedSelectedNodeId != serverInfo.NodeId)
            {
                cachedSelectedAppId = serverInfo.AppId;
                cachedSelectedNodeId = serverInfo.NodeId;
                cachedSelectedNodeAddress = serverInfo.SelectedServerAddress;
                nextSelectedNodeAddressRefreshUtc = DateTime.MinValue;
            }
            else if (string.IsNullOrWhiteSpace(cachedSelectedNodeAddress)
                && !string.IsNullOrWhiteSpace(serverInfo.SelectedServerAddress))
            {
                cachedSelectedNodeAddress = serverInfo.SelectedServerAddress;
            }

            if (!string.IsNullOrWhiteSpace(cachedSelectedNodeAddress))
            {
                return cachedSelectedNodeAddress;
            }

            // Do not make an extra API request on every timer tick to get a missing
            // address. Retry after cooldown so ICMP work stays small and predictable.
            if (DateTime.UtcNow < nextSelectedNodeAddressRefreshUtc)
            {
                return null;
            }

            string refreshedAddress = await TryRefreshSelectedNodeAddressFromApiAsync(serverInfo)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshedAddress))
            {
                return null;
            }

            cachedSelectedNodeAddress = refreshedAddress;
            SaveRefreshedSelectedNodeAddress(serverInfo, refreshedAddress);
            return refreshedAddress;
        }

        /// <summary>
        /// Writes the refreshed address back to wherever the selection lives: the console route
        /// settings while the console route is active, otherwise the secure server storage. All
        /// other fields are copied unchanged.
        /// </summary>
        private static void SaveRefreshedSelectedNodeAddress(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo,
            string refreshedAddress)
        {
            if (serverInfo == null || string.IsNullOrWhiteSpace(refreshedAddress))
            {
                return;
            }

            if (ConnectionSession.IsConsoleMode && ConsoleRouteSettings.IsEnabled)
            {
                ConsoleRouteSettings.SetSelectedServer(new SelectGameAndServerMenu.SelectedServerInfo
                {
                    AppId = serverInfo.AppId,
                    NodeId = serverInfo.NodeId,
                    SelectedGameName = serverInfo.SelectedGameName,
                    SelectedServerName = serverInfo.SelectedServerName,
                    SelectedServerCountry = serverInfo.SelectedServerCountry,
                    SelectedServerAddress = refreshedAddress,
                    SelectedGameImage = serverInfo.SelectedGameImage
                });
                return;
            }

            SecureServerStorage.SaveSelectedServer(
                serverInfo.AppId,
                serverInfo.NodeId,
                serverInfo.SelectedGameName,
                serverInfo.SelectedServerName,
                serverInfo.SelectedServerCountry,
                serverInfo.SelectedGameImage,
                refreshedAddress);
        }

        /// <summary>
        /// Expects a JSON array of apps, each with an "id" and a "nodes" array whose items have
        /// "id" and "address". It returns the first non-blank address of the matching app and node.
        /// The same response body is also passed to a background DNS warmup. Any failure is logged
        /// and returns null, leaving the one-minute cooldown in place.
        /// </summary>
        private async Task<string> TryRefreshSelectedNodeAddressFromApiAsync(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            // A successful refresh below will replace this short cooldown with the
            // normal longer cooldown. This only throttles repeated failed lookups.
            nextSelectedNodeAddressRefreshUtc = DateTime.UtcNow.AddMinutes(1);

            try
            {
                using (HttpResponseMessage response = await DorviRiaApiClient.GetWithSavedTokenRenewAsync(
                    $"{Config.ApiBaseUrl}/api/tunnel/apps/",
                    new TimeSpan(0, 0, 10))
                    .ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    string apiResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    App.SafeFireAndForget(
                        AppDnsFallback.WarmupDomainsFromJsonAsync(apiResponse),
                        "Main page API DNS warmup failed");
                    JArray data = JArray.Parse(apiResponse);
                    foreach (JToken game in data)
                    {
                        if ((int?)game["id"] != serverInfo.AppId)
                        {
                            continue;
                        }

                        if (!(game["nodes"] is JArray nodes))
                        {
                            continue;
                        }

                        foreach (JToken node in nodes)
                        {
                            if ((int?)node["id"] != serverInfo.NodeId)
                            {
                                continue;
                            }

                            string address = node["address"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(address))
                            {
                                // A found address extends the cooldown to 10 minutes.
                                nextSelectedNodeAddressRefreshUtc = DateTime.UtcNow.AddMinutes(10);
                                return address;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to refresh selected node address from API", ex);
            }

            return null;
        }

        private static string ExtractPingHost(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            string candidate = address.Trim();
            if (Uri.TryCreate(candidate, UriKind.Absolute, out Uri parsedUri)
                && !string.IsNullOrWhiteSpace(parsedUri.Host))
            {
                return parsedUri.Host;
            }

            if (Uri.TryCreate("tcp://" + candidate, UriKind.Absolute, out Uri tcpUri)
                && !string.IsNullOrWhiteSpace(tcpUri.Host))
            {
                return tcpUri.Host;
            }

            int slashIndex = candidate.IndexOf('/');
            if (slashIndex >= 0)
            {
                candidate = candidate.Substring(0, slashIndex);
            }

            if (candidate.StartsWith("[", StringComparison.Ordinal))
            {
                int closingBracket = candidate.IndexOf(']');
                if (closingBracket > 1)
                {
                    return candidate.Substring(1, closingBracket - 1);
                }
            }

            int colonIndex = candidate.LastIndexOf(':');
            if (colonIndex > 0 && candidate.IndexOf(':') == colonIndex)
            {
                candidate = candidate.Substring(0, colonIndex);
            }

            return candidate.Trim('[', ']');
        }

        /// <summary>
        /// Formats latency for the label. NaN, infinity and negative values give "-1", values under
        /// 1 give "&lt;1 MS", and everything else is rounded, so 0.4 gives "&lt;1 MS" and 42.6
        /// gives "43 MS".
        /// </summary>
        private static string FormatPing(float latencyMs)
        {
            if (float.IsNaN(latencyMs) || float.IsInfinity(latencyMs) || latencyMs < 0f)
            {
                return "-1";
            }

            if (latencyMs < 1f)
            {
                return "<1 MS";
            }

            return Math.Round(latencyMs).ToString("0") + " MS";
        }

        /// <summary>
        /// The band edges are inclusive: 80 gives green, 150 gives yellow and 151 gives red. NaN,
        /// infinity and negative values get the default white brush.
        /// </summary>
        private static Brush GetPingStatusBrush(float latencyMs)
        {
            if (float.IsNaN(latencyMs) || float.IsInfinity(latencyMs) || latencyMs < 0f)
            {
                return StatsDefaultBrush;
            }

            if (latencyMs <= GoodPingThresholdMs)
            {
                return StatsGreenBrush;
            }

            if (latencyMs <= MediumPingThresholdMs)
            {
                return StatsYellowBrush;
            }

            return StatsRedBrush;
        }

        /// <summary>
        /// Resets the cached values to "..." and writes them without a generation, so this write is
        /// never skipped as stale.
        /// </summary>
        private void ResetConnectionStatsDisplay()
        {
            ResetStablePingCache();
            UpdateConnectionStatsResult(lastValidPingText, lastValidPingBrush);
        }

        private void ResetStablePingCache()
        {
            lastValidPingText = "...";
            lastValidPingBrush = StatsDefaultBrush;
        }

        /// <summary>
        /// Does nothing once the dispatcher is shutting down. When a generation is given, it is
        /// checked on the UI thread at the moment of the write, and inside the queued closure as
        /// well, because the generation can change while the write waits in the queue.
        /// </summary>
        private void UpdateConnectionStatsResult(
            string latencyResult,
            Brush latencyBrush = null,
            int? expectedGeneration = null)
        {
            if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (latencyBrush == null)
            {
                latencyBrush = StatsDefaultBrush;
            }

            if (Dispatcher.CheckAccess())
            {
                if (expectedGeneration.HasValue && !IsConnectionStatsRefreshCurrent(expectedGeneration.Value))
                {
                    return;
                }

                content16.Content = latencyResult;
                content16.Foreground = latencyBrush;
                content16.FontWeight = GetStatsValueFontWeight(latencyResult);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (expectedGeneration.HasValue && !IsConnectionStatsRefreshCurrent(expectedGeneration.Value))
                    {
                        return;
                    }

                    content16.Content = latencyResult;
                    content16.Foreground = latencyBrush;
                    content16.FontWeight = GetStatsValueFontWeight(latencyResult);
                }));
            }
        }

        /// <summary>
        /// The "..." placeholder and blank values are drawn in normal weight, and real values are
        /// drawn in bold.
        /// </summary>
        private static FontWeight GetStatsValueFontWeight(string value)
        {
            return string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "...", StringComparison.Ordinal)
                ? FontWeights.Normal
                : FontWeights.Bold;
        }

        // متد جدید برای جایگزینی مقادیر رشته‌ای 
        private void ReplaceToken(JToken token, string targetValue, string replacement)
        {
            // Object properties and array items are copied with ToList before recursing, because
            // Replace changes the tree that is being walked. Only string values that match
            // exactly are replaced; property names are never touched.
            if (token.Type == JTokenType.Object)
            {
                foreach (var prop in token.Children<JProperty>().ToList())
                {
                    ReplaceToken(prop.Value, targetValue, replacement);
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (var item in token.Children().ToList())
                {
                    ReplaceToken(item, targetValue, replacement);
                }
            }
            else if (token.Type == JTokenType.String && token.ToString() == targetValue)
            {
                token.Replace(new JValue(replacement));
            }
        }

        /// <summary>
        /// A stored selection counts as the console pseudo-selection when its trimmed game name
        /// matches one of the two console names, ignoring case. A null selection returns false.
        /// </summary>
        private static bool IsConsoleRouteStoredSelection(SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            if (serverInfo == null)
            {
                return false;
            }

            string gameName = (serverInfo.SelectedGameName ?? string.Empty).Trim();
            return string.Equals(gameName, "کنسول", StringComparison.OrdinalIgnoreCase)
                || string.Equals(gameName, "Console", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets the labels and images to placeholders. The status text is set only while
        /// disconnected, so it does not overwrite connecting or connected text.
        /// </summary>
        private void ResetMainSelectedServerUi()
        {
            gameL.Content = "...";
            content18.Content = "...";
            imageapp.Source = null;
            imagecon.Source = null;
            imageapp.Visibility = Visibility.Collapsed;
            imagecon.Visibility = Visibility.Collapsed;
            if (ConnectionSession.IsDisconnected)
            {
                SetConnectionStatusText("خاموش");
            }
            UpdateMainSelectionButtonVisibility();
        }

        private void UpdateUI()
        {
            App.SafeFireAndForget(UpdateUIAsync(), "Main page UI update failed");
        }

        /// <summary>
        /// With the console route active, the console server is shown. Otherwise the normal saved
        /// selection is shown, and a console-looking entry found in normal storage is deleted. The
        /// game icon is loaded through GameIconCache, and after that await the method checks that
        /// the dispatcher is not shutting down. Without ConfigureAwait, the continuation returns to
        /// the UI thread.
        /// </summary>
        private async Task UpdateUIAsync()
        {
            try
            {
                var consoleServer = ConsoleRouteSettings.GetSelectedServer();
                bool consoleRouteActive = ConsoleRouteSettings.IsEnabled && consoleServer != null;

                var serverInfo = consoleRouteActive
                    ? consoleServer
                    : SecureServerStorage.LoadSelectedServer();
                if (!consoleRouteActive && IsConsoleRouteStoredSelection(serverInfo))
                {
                    SecureServerStorage.DeleteSelectedServer();
                    ResetMainSelectedServerUi();
                    App.LogError(
                        "Removed stale console route selection from normal server storage",
                        null);
                    return;
                }
                if (serverInfo == null)
                {
                    ResetMainSelectedServerUi();
                    return;
                }

                var gameName = serverInfo.SelectedGameName?.Trim();
                var serverName = serverInfo.SelectedServerName?.Trim();
                bool hasSelectedGame = !string.IsNullOrWhiteSpace(gameName);
                bool hasSelectedServer = !string.IsNullOrWhiteSpace(serverName);

                gameL.Content = hasSelectedGame ? gameName : "...";
                content18.Content = hasSelectedServer ? serverName : "...";
                imagecon.Source = hasSelectedServer
                    ? LoadImageSourceOrFallback(serverInfo.SelectedServerCountry)
                    : null;
                imagecon.Visibility = hasSelectedServer ? Visibility.Visible : Visibility.Collapsed;

                string resolvedGameImage = hasSelectedGame
                    ? await GameIconCache.GetOrCacheAsync(
                        serverInfo.SelectedGameImage,
                        FallbackImageUri,
                        LoginWindow.Token)
                    : null;

                if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                imageapp.Source = hasSelectedGame ? LoadImageSourceOrFallback(resolvedGameImage) : null;
                imageapp.Visibility = hasSelectedGame ? Visibility.Visible : Visibility.Collapsed;

                // Saves a newly resolved icon location back to normal storage so that later loads
                // use it. Console selections and the fallback logo are never saved this way.
                if (hasSelectedGame
                    && !consoleRouteActive
                    && !string.Equals(
                        resolvedGameImage,
                        serverInfo.SelectedGameImage,
                        StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(
                        resolvedGameImage,
                        FallbackImageUri,
                        StringComparison.OrdinalIgnoreCase))
                {
                    SecureServerStorage.SaveSelectedServer(
                        serverInfo.AppId,
                        serverInfo.NodeId,
                        serverInfo.SelectedGameName,
                        serverInfo.SelectedServerName,
                        serverInfo.SelectedServerCountry,
                        resolvedGameImage,
                        serverInfo.SelectedServerAddress);
                }

                if (ConnectionSession.IsDisconnected)
                {
                    SetConnectionStatusText("خاموش");
                }

                UpdateMainSelectionButtonVisibility();
            }
            catch (Exception ex)
            {
                App.LogError("Main page server UI update failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Swaps in a cached location when GameIconCache has one, and uses the logo when the image
        /// cannot be created.
        /// </summary>
        private static ImageSource LoadImageSourceOrFallback(string imageUri)
        {
            imageUri = GameIconCache.GetCachedUriOrOriginal(imageUri);
            return TryLoadImageSource(imageUri) ?? TryLoadImageSource(FallbackImageUri);
        }

        /// <summary>
        /// Returns null for a blank string, and returns null with a log entry when creating the
        /// image throws, for example on a malformed URI. Only errors raised during initialization
        /// are caught here.
        /// </summary>
        private static ImageSource TryLoadImageSource(string imageUri)
        {
            if (string.IsNullOrWhiteSpace(imageUri))
            {
                return null;
            }

            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(imageUri, UriKind.RelativeOrAbsolute);
                bitmap.EndInit();
                return bitmap;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to load image source", ex);
                return null;
            }
        }



        // متد واسط برای قطع کردن تمام اتصال‌ها
        private async Task StopAllConnections()
        {
            // Catches and logs every exception, so callers always go on to show the disconnected
            // state.
            try
            {
                await connectionController.StopAllAsync();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Stop all connections failed", ex);
            }
        }
        private bool IsProcessActuallyRunning()
        {
            return connectionController.IsTransportActuallyRunning();
        }

        /// <summary>
        /// An enabled console route with a selected server comes first. A console-looking entry in
        /// normal storage is deleted and yields null, which the callers treat as no selection.
        /// </summary>
        private static SelectGameAndServerMenu.SelectedServerInfo GetActiveConnectionServerInfo()
        {
            var consoleServer = ConsoleRouteSettings.GetSelectedServer();
            if (ConsoleRouteSettings.IsEnabled && consoleServer != null)
            {
                return consoleServer;
            }

            var normalServer = SecureServerStorage.LoadSelectedServer();
            if (IsConsoleRouteStoredSelection(normalServer))
            {
                SecureServerStorage.DeleteSelectedServer();
                App.LogWarning("Ignored stale console route selection while resolving normal connection server");
                return null;
            }

            return normalServer;
        }

        /// <summary>
        /// Tells GetConfig which server to build the connection for. The second argument is true
        /// only for the console route server.
        /// </summary>
        private static void PrepareActiveConfigTargetForConnection(
            SelectGameAndServerMenu.SelectedServerInfo serverInfo)
        {
            var consoleServer = ConsoleRouteSettings.GetSelectedServer();
            if (ConsoleRouteSettings.IsEnabled && consoleServer != null)
            {
                GetConfig.SetActiveConnectionServer(consoleServer, true);
                return;
            }

            GetConfig.SetActiveConnectionServer(serverInfo, false);
        }

        /// <summary>
        /// Disables the main buttons while a connect or stop action runs, and refreshes the
        /// selection button text at the same time.
        /// </summary>
        private void SetMainControlsEnabled(bool isEnabled)
        {
            content6.IsEnabled = isEnabled;
            content2.IsEnabled = isEnabled;
            content10.IsEnabled = isEnabled;
            selectserverv2.IsEnabled = isEnabled;
            consoleRouteButton.IsEnabled = isEnabled;
            UpdateMainSelectionButtonVisibility();
        }

        /// <summary>
        /// Console mode hides the selection button and its arrow. Otherwise the label reads as
        /// "change" when a complete normal selection exists and as "select" when it does not.
        /// </summary>
        private void UpdateMainSelectionButtonVisibility()
        {
            try
            {
                bool consoleRouteSelected = ConnectionSession.Snapshot().IsConsoleMode;
                var serverInfo = consoleRouteSelected
                    ? null
                    : SecureServerStorage.LoadSelectedServer();
                bool hasValidNormalSelection = HasCompleteServerSelection(serverInfo)
                    && !IsConsoleRouteStoredSelection(serverInfo);
                var visibility = consoleRouteSelected
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                selectserverv2.Visibility = visibility;
                selectserverv2.Text = hasValidNormalSelection
                    ? "تغییر سرور و بازی"
                    : "انتخاب سرور و بازی";
                ArrowPolyline.Visibility = visibility;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Main selection visibility update failed", ex);
            }
        }

        /// <summary>
        /// Turns off the console route and resets the session to normal disconnected, so the next
        /// connect uses the normal selection.
        /// </summary>
        private void DisableConsoleRouteAndRefreshMainSelectionUi()
        {
            ConsoleRouteSettings.Disable();
            MarkNormalDisconnectedState();
            UpdateUI();
            UpdateMainSelectionButtonVisibility();
        }

        public void PowerButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            App.SafeFireAndForget(PowerButtonMouseUpAsync(sender, e), "Power button action failed");
        }

        /// <summary>
        /// Works through the cases in order. If a disconnect is running, the press is ignored. If a
        /// connect is running, it is cancelled and stopped. If another action is active, the press
        /// is ignored. If the transport is running, it is disconnected. Otherwise a connection is
        /// started. The controls are disabled for the cancel, disconnect and connect cases and
        /// re-enabled on each of those paths.
        /// </summary>
        private async Task PowerButtonMouseUpAsync(object sender, MouseButtonEventArgs e)
        {
            // PowerButtonPressed is raised on every press, before any state check, so its subscribers
            // see even presses that are ignored.
            PowerButtonPressed?.Invoke();
            
            // A second press during a disconnect is ignored so the stop sequence runs only once.
            if (ConnectionSession.IsDisconnecting)
            {
                return;
            }

            // A press while connecting aborts the attempt. The running StartVerifiedAsync sees the
            // cancelled token, and the transport is stopped here.
            if (ConnectionSession.IsConnecting)
            {
                SetMainControlsEnabled(false);
                try
                {
                    ShowDisconnectingState();
                    cancellationTokenSource?.Cancel();
                    await StopAllConnections();
                    DisableConsoleRouteAndRefreshMainSelectionUi();
                    ShowDisconnectedState();
                }
                finally
                {
                    SetMainControlsEnabled(true);
                }

                return;
            }

            if (IsConnectionActionActive())
            {
                return;
            }
            SetMainControlsEnabled(false);

            if (IsProcessActuallyRunning())
            {
                try
                {
                    ShowDisconnectingState();
                    await StopAllConnections();
                    DisableConsoleRouteAndRefreshMainSelectionUi();
                    ShowDisconnectedState();
                    ConnectionNotificationService.Disconnected();
                }
                finally
                {
                    SetMainControlsEnabled(true);
                }

                return;
            }

            var serverInfo = GetActiveConnectionServerInfo();
            // An incomplete selection leaves the controls re-enabled and shows the prompt text
            // instead of connecting.
            if (!HasCompleteServerSelection(serverInfo))
            {
                // ShowDisconnectingState then ShowDisconnectedState run the full UI reset. The prompt is set
                // afterwards because ShowDisconnectedState writes the "off" text.
                ShowDisconnectingState();
                App.LogWarning("Connection failed - no server selected");
                ShowDisconnectedState();
                SetConnectionStatusText(NoServerSelectionStatusText);
                SetMainControlsEnabled(true);
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            ShowConnectingState();
            try
            {
                PrepareActiveConfigTargetForConnection(serverInfo);

                // Uses the same arguments as ReconnectAsync. A false result means that either the
                // start or the transport verification failed.
                if (!await connectionController.StartVerifiedAsync(
                    cancellationTokenSource.Token,
                    2,
                    12000,
                    700,
                    3))
                {
                    ShowDisconnectingState();
                    App.LogError("Connection failed - connection attempt or transport verification unsuccessful", null);
                    await StopAllConnections();
                    ShowDisconnectedState();
                        
                    return;
                }	

                // A true result can still arrive after a cancel was requested, so this check keeps
                // the page from showing connected after the user aborted the attempt.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    await StopAllConnections();
                    ShowDisconnectedState();
                    return;
                }
                ShowConnectedState();
                ConnectionNotificationService.Connected();
                App.LogInfo("Connection established successfully");
            }
            catch (OperationCanceledException)
            {
                App.LogWarning("Connection attempt canceled");
                ShowDisconnectingState();
                await StopAllConnections();
                ShowDisconnectedState();
                return;
            }
            catch (Exception ex)
            {
                App.LogError("Connection error: " + ex.Message, null);
                ShowDisconnectingState();
                await StopAllConnections();
                ShowDisconnectedState();
                return;
            }
            finally
            {
                SetMainControlsEnabled(true);
            }
        }
        public void Reconnect()
        {
            App.SafeFireAndForget(ReconnectAsync(), "Reconnect action failed");
        }

        /// <summary>
        /// Returns when an action is already running or when ConnectionSession refuses to begin a
        /// reconnect. Any running transport is stopped before the new start. A null selection ends
        /// the reconnect in the disconnected state. EndReconnect always runs in the outer finally
        /// block, which releases the reconnect gate.
        /// </summary>
        private async Task ReconnectAsync()
        {
            if (IsConnectionActionActive())
            {
                return;
            }

            if (!ConnectionSession.TryBeginReconnect(ResolveConnectionMode()))
            {
                return;
            }

            SetMainControlsEnabled(false);

            try
            {
                if (IsProcessActuallyRunning())
                {
                    ShowDisconnectingState();
                    await StopAllConnections();
                    ShowDisconnectedState();
                }

                // The reference to a source that was already cancelled is dropped. It is replaced
                // a few lines below.
                if (cancellationTokenSource?.IsCancellationRequested ?? false)
                {
                    cancellationTokenSource = null;
                }

                var serverInfo = GetActiveConnectionServerInfo();
                if (serverInfo == null)
                {
                    return;
                }

                // The new source is kept in a local variable so that this attempt checks its own
                // token, even if the field is replaced later.
                var reconnectCts = new CancellationTokenSource();
                cancellationTokenSource = reconnectCts;
                ShowConnectingState();
                try
                {
                    PrepareActiveConfigTargetForConnection(serverInfo);

                    bool status = await connectionController.StartVerifiedAsync(
                        reconnectCts.Token,
                        2,
                        12000,
                        700,
                        3);

                    if (reconnectCts.IsCancellationRequested)
                    {
                        await StopAllConnections();
                        ShowDisconnectedState();
                        return;
                    }

                    if (!status)
                    {
                        await StopAllConnections();
                        ShowDisconnectedState();
                    }
                    else
                    {
                        ShowConnectedState();
                        ConnectionNotificationService.Reconnected();
                    }
                }
                catch (OperationCanceledException)
                {
                    await StopAllConnections();
                    ShowDisconnectedState();
                }
                catch (Exception ex)
                {
                    App.LogError("Reconnect failed", ex);
                    await StopAllConnections();
                    ShowDisconnectedState();
                }
            }
            finally
            {
                ConnectionSession.EndReconnect();
                SetMainControlsEnabled(true);
            }
        }

        /// <summary>
        /// Toggles the console route menu, closing the game and server menu first so that only one
        /// overlay is open.
        /// </summary>
        private void ConsoleRoute_Click(object sender, MouseButtonEventArgs e)
        {
            if (isConsoleMenuOpen)
            {
                HideConsoleRouteMenu();
                return;
            }

            HideSelectGameAndServerMenu();
            ShowConsoleRouteMenu();
        }

        /// <summary>
        /// The Z index of 100 keeps the menu above the page's other content.
        /// </summary>
        private void ShowConsoleRouteMenu()
        {
            RefreshConsoleRouteMenuState();
            consoleRouteMenu.Visibility = Visibility.Visible;
            Panel.SetZIndex(consoleRouteMenu, 100);
            isConsoleMenuOpen = true;
            App.LogInfo("Console route page opened");
        }

        private void HideConsoleRouteMenu()
        {
            if (!isConsoleMenuOpen && consoleRouteMenu.Visibility != Visibility.Visible)
            {
                return;
            }

            consoleRouteMenu.Visibility = Visibility.Collapsed;
            isConsoleMenuOpen = false;
        }

        /// <summary>
        /// Works out the console menu flags from a single session snapshot. Connecting is forced to
        /// false once connected: in console mode, connected and busy give (true, false). Outside
        /// console mode both flags are false.
        /// </summary>
        private void RefreshConsoleRouteMenuState(bool connectionAttemptInProgress = false)
        {
            try
            {
                var session = ConnectionSession.Snapshot();
                bool consoleRouteActive = session.IsConsoleMode;
                bool consoleRouteConnected = consoleRouteActive && session.IsConnected;
                bool consoleRouteConnecting = consoleRouteActive
                    && (connectionAttemptInProgress || session.IsBusy);
                consoleRouteMenu?.RefreshRouteState(
                    consoleRouteConnected,
                    consoleRouteConnecting && !consoleRouteConnected);
                UpdateMainSelectionButtonVisibility();
            }
            catch (Exception ex)
            {
                App.LogError("Console route menu state update failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Clones the shared storyboard resource so the Completed handler attaches to a copy and
        /// does not pile up on the resource. The menu is collapsed and the arrow is reset only
        /// after the slide finishes, but isMenuOpen is cleared at once.
        /// </summary>
        private void HideSelectGameAndServerMenu()
        {
            if (!isMenuOpen && selectGameAndServerMenu.Visibility != Visibility.Visible)
            {
                return;
            }

            Storyboard slideOutStoryboard = ((Storyboard)this.Resources["SlideOutAnimation"]).Clone();
            slideOutStoryboard.Completed += (s, args) =>
            {
                selectGameAndServerMenu.Visibility = Visibility.Collapsed;
                ArrowPolyline.Points = new PointCollection
                {
                    new Point(1, 1),
                    new Point(7, 7),
                    new Point(1, 13)
                };
            };
            slideOutStoryboard.Begin(selectGameAndServerMenu);
            isMenuOpen = false;
        }

        /// <summary>
        /// Prepares the menu from the saved selection when possible and falls back to a new, empty
        /// selection. It then shows the menu, flips the arrow and slides the menu in.
        /// </summary>
        private async Task ShowSelectGameAndServerMenuAsync()
        {
            HideConsoleRouteMenu();
            if (!await selectGameAndServerMenu.PrepareForSavedGameServerSelectionAsync())
            {
                selectGameAndServerMenu.PrepareForNewSelection(false, false);
            }
            selectGameAndServerMenu.Visibility = Visibility.Visible;
            ArrowPolyline.Points = new PointCollection
            {
                new Point(7, 1),
                new Point(1, 7),
                new Point(7, 13)
            };
            Storyboard slideInStoryboard = ((Storyboard)this.Resources["SlideInAnimation"]).Clone();
            slideInStoryboard.Begin(selectGameAndServerMenu);
            isMenuOpen = true;
        }

        private void SelectServerV2_Click(object sender, MouseButtonEventArgs e)
        {
            App.SafeFireAndForget(SelectServerV2ClickAsync(), "Select game and server menu action failed");
        }

        /// <summary>
        /// In console mode this opens the console route menu instead of the game and server menu.
        /// Otherwise it toggles the game and server menu.
        /// </summary>
        private async Task SelectServerV2ClickAsync()
        {
            if (ConnectionSession.Snapshot().IsConsoleMode)
            {
                HideSelectGameAndServerMenu();
                ShowConsoleRouteMenu();
                return;
            }

            if (isMenuOpen)
            {
                HideSelectGameAndServerMenu();
            }
            else
            {
                await ShowSelectGameAndServerMenuAsync();
            }
        }
    }
}
