/*
 * An account window that fetches the signed-in user's profile and plan from the API and fills
 * labels with them. It also hosts three toggles: the kill switch, the WireSock adapter mode and
 * the Discord status. Each toggle has a loading flag that is set while code writes its IsChecked,
 * so its Changed handler skips those writes and acts only on user clicks. The kill switch and
 * adapter toggles are locked while IsConnectionActive reports a live connection, and the Discord
 * toggle appears only for plans that pass the normalized name check. On application exit a running
 * WireSock session is disconnected, and Back opens MainPage and closes this window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Net.Http.Headers;
using H.NotifyIcon.Core;
using Microsoft.Win32;
using System.Management;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Media.TextFormatting;
using System.Windows.Navigation;
using System.Security.Policy;
using MelneVia.DorviRia;



namespace MelneVia.Page
{
    /// <summary>
    /// Interaction logic for UserInfo.xaml
    /// </summary>
    public partial class UserInfo : Window
    {
        bool isLoadingKillSwitchSetting;
        /// <summary>
        /// This flag is set while UpdateDiscordStatusControls writes the toggle's IsChecked, so
        /// DiscordStatusToggleButton_Changed ignores that write.
        /// </summary>
        bool isLoadingDiscordStatusSetting;
        /// <summary>
        /// UpdateWiresockLacAvailability also reads this flag and keeps the adapter toggle disabled
        /// while it is true.
        /// </summary>
        bool isLoadingWiresockLacSetting;
        /// <summary>
        /// Stops a second Back click from opening another MainPage before the fade-out handler
        /// resets this flag.
        /// </summary>
        bool isPageOpen;

        public UserInfo()
        {
            InitializeComponent();
            // The kill switch load already calls UpdateWiresockLacAvailability before the adapter
            // setting is loaded; the adapter load then repeats that call with its own flag set.
            LoadKillSwitchSetting();
            LoadWiresockLacSetting();
            // Starts the API fetch without waiting for it, so the labels fill in only when the
            // response arrives.
            DisplayUserData();
            // OnClosed removes this handler again, so a closed window no longer reacts to
            // application exit.
            Application.Current.Exit += Application_Exit;
        }

        void Application_Exit(object sender, ExitEventArgs e)
        {
            // The Exit event cannot await, so the async disconnect goes to App.SafeFireAndForget
            // along with a message used when it fails.
            App.SafeFireAndForget(ApplicationExitAsync(sender, e), "User info exit failed");
        }

        async Task ApplicationExitAsync(object sender, ExitEventArgs e)
        {
            var connectionSession = ConnectionSession.Snapshot();
            // Disconnects when either the session snapshot reports a running transport or the SDK
            // reports an active session.
            if (connectionSession.IsTransportRunning || Protocol.IsWiresockSdkSessionActive())
            {
                await Protocol.DisconnectWiresockSdkAsync();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            Application.Current.Exit -= Application_Exit;
            base.OnClosed(e);
        }


        

        private void Back(object sender, MouseButtonEventArgs e)
        {
            if (isPageOpen) { return; }
            isPageOpen = true;

            // The new page opens 444 pixels left of this window at the same height.
            var mainPage = new MainPage
            {
                Left = this.Left-444,
                Top= this.Top, 
            };
            mainPage.backformain = false;

            Application.Current.MainWindow = mainPage;
            mainPage.Loaded += MainPage_Loaded;
            mainPage.Show();

            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0)
            };
            // With zero duration, Completed comes right after the animation starts; its handler
            // clears isPageOpen and then closes this window.
            fadeOutAnimation.Completed += (s, _) =>
            {
                isPageOpen = false;
                Close();
            };
            this.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            var mainPage = (MainPage)sender;

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0)
            };
            mainPage.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
        }

        private void DraggableThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            Left += e.HorizontalChange;
            Top += e.VerticalChange;
        }

        /// <summary>
        /// Hides every application window, this one included, without closing any of them; the
        /// parameters are unused.
        /// </summary>
        private void CloseWindow(object? sender, MouseButtonEventArgs? e)
        {
            foreach (Window window in Application.Current.Windows)
            {
                window.Hide();
            }
        }

        public void MinimizeWindow(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void UserInfoMain_Loaded(object sender, RoutedEventArgs e)
        {
            Versionlbl.Content = "4.2";
            // Now that the loading flags are cleared, this call re-evaluates both toggles,
            // including the adapter toggle that LoadWiresockLacSetting left disabled.
            UpdateKillSwitchAvailability();
            UpdateStatusToggleLayout();
        }

        void LoadKillSwitchSetting()
        {
            isLoadingKillSwitchSetting = true;
            try
            {
                KillSwitchCheckBox.IsChecked = NetworkLockSettings.IsEnabled;
                UpdateKillSwitchControlText();
                UpdateKillSwitchAvailability();
            }
            finally
            {
                // The finally clears the flag even if a step throws, so later user clicks are not
                // ignored.
                isLoadingKillSwitchSetting = false;
            }
        }

        void UpdateKillSwitchAvailability()
        {
            bool isConnected = IsConnectionActive();

            // The checkbox is locked while connected, and the tooltip switches between two fixed
            // messages to match.
            KillSwitchCheckBox.IsEnabled = !isConnected;
            KillSwitchCheckBox.ToolTip = isConnected
                ? "برای تغییر Kill Switch ابتدا اتصال را قطع کنید."
                : "در صورت قطع ناگهانی تونل، دسترسی شبکه را مسدود می‌کند.";
            UpdateWiresockLacAvailability();
        }

        static bool IsConnectionActive()
        {
            var connectionSession = ConnectionSession.Snapshot();
            // The connection counts as active in any state other than Disconnected, including
            // Connecting and Disconnecting, or while a transport or an SDK session still runs.
            return connectionSession.State != ConnectionState.Disconnected
                || connectionSession.IsTransportRunning
                || Protocol.IsWiresockSdkSessionActive();
        }

        void KillSwitchCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoadingKillSwitchSetting)
            {
                return;
            }

            bool isEnabled = KillSwitchCheckBox.IsChecked == true;
            bool previousValue = NetworkLockSettings.IsEnabled;
            // With a live SDK session the change is pushed to it first; if that call returns
            // false, the checkbox goes back to the stored value and nothing is saved.
            if (WiresockSdkSession.HasSession
                && !WiresockSdkSession.SetNetworkLockEnabled(isEnabled))
            {
                // The flag is set around the revert so that restoring IsChecked does not re-enter
                // this handler.
                isLoadingKillSwitchSetting = true;
                try
                {
                    KillSwitchCheckBox.IsChecked = previousValue;
                }
                finally
                {
                    isLoadingKillSwitchSetting = false;
                }

                UpdateKillSwitchAvailability();
                App.LogWarning("Kill Switch change ignored while the WireSock session is active");
                return;
            }

            // Turning the switch off with no session asks the SDK to reset the network lock; in
            // both cases the new value is then stored.
            if (!isEnabled && !WiresockSdkSession.HasSession)
            {
                WiresockSdkSession.TryResetNetworkLock();
            }

            NetworkLockSettings.IsEnabled = isEnabled;
            UpdateKillSwitchControlText();
            App.LogInfo($"Kill Switch setting changed: enabled={isEnabled}");
        }

        void UpdateKillSwitchControlText()
        {
            KillSwitchCheckBox.Content = KillSwitchCheckBox.IsChecked == true
                ? "کیل‌سوییچ روشن"
                : "کیل‌سوییچ خاموش";
        }

        void LoadWiresockLacSetting()
        {
            isLoadingWiresockLacSetting = true;
            try
            {
                WiresockLacToggleButton.IsChecked = WiresockLacSettings.IsEnabled;
                UpdateWiresockLacControlText();
                UpdateWiresockLacAvailability();
            }
            finally
            {
                isLoadingWiresockLacSetting = false;
            }
        }

        void UpdateWiresockLacAvailability()
        {
            // Returns without effect if the adapter toggle has not been created.
            if (WiresockLacToggleButton == null)
            {
                return;
            }

            bool isConnected = IsConnectionActive();
            // While isLoadingWiresockLacSetting is true the button stays disabled;
            // LoadWiresockLacSetting makes this call with the flag set, so only a later call, such
            // as the one from UserInfoMain_Loaded, can enable it.
            WiresockLacToggleButton.IsEnabled = !isLoadingWiresockLacSetting && !isConnected;
            WiresockLacToggleButton.ToolTip = isConnected
                ? "برای تغییر حالت آداپتور WireSock ابتدا اتصال را قطع کنید."
                : "فعال یا غیرفعال کردن حالت آداپتور مجازی WireSock (-lac).";
        }

        void UpdateWiresockLacControlText()
        {
            WiresockLacToggleButton.Content = WiresockLacToggleButton.IsChecked == true
                ? "آداپتور روشن"
                : "آداپتور خاموش";
        }

        void WiresockLacToggleButton_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoadingWiresockLacSetting)
            {
                return;
            }

            // A click made while connected is undone by reloading the stored value under the
            // loading flag, so nothing is saved.
            if (IsConnectionActive())
            {
                LoadWiresockLacSetting();
                return;
            }

            bool isEnabled = WiresockLacToggleButton.IsChecked == true;
            WiresockLacSettings.IsEnabled = isEnabled;
            UpdateWiresockLacControlText();
            App.LogInfo($"WireSock LAC setting changed: enabled={isEnabled}");
        }

        public void DisplayUserData()
        {
            App.SafeFireAndForget(DisplayUserDataAsync(), "Display user data failed");
        }

        public async Task DisplayUserDataAsync()
        {
            try
            {
                // GetUserDataAsync returns null on any request, status or parse failure, and that
                // case shows the failure text in the phone label.
                var userData = await GetUserDataAsync();
                if (userData == null)
                {
                    lblphonenumber.Content = "دریافت اطلاعات ناموفق بود";
                    return;
                }

                lblphonenumber.Content = userData.Username ?? "";

                // With no active plan, the labels get fixed texts and the Discord controls get a
                // null plan, which hides the toggle and forces the setting on.
                if (userData.Active_plan == null)
                {
                    lblplan.Content = "بدون اشتراک فعال";
                    lbluser_active_count.Content = "0";
                    lbldateactive.Content = "اشتراک تمام شده";
                    lblactivetrafic.Content = "اشتراک تمام شده";
                    UpdateDiscordStatusControls(null);
                    return;
                }

                lblplan.Content = userData.Active_plan.Plan_name ?? "";
                UpdateDiscordStatusControls(userData.Active_plan.Plan_name);
                lbluser_active_count.Content = $"{userData.Active_plan.Used_sessions}";
                // Both operands are ints; for example, a limit of 5000 with 1200 used leaves 3800,
                // which the final branch shows followed by its unit text.
                var remainingTraffic = userData.Active_plan.Plan_traffic_limit - userData.Active_plan.Used_traffic;
                var daysLeft = userData.Active_plan.Days_left;

                // Zero or less returns before the days label is written, so that label keeps
                // whatever content it had.
                if (remainingTraffic <= 0)
                {
                    lblactivetrafic.Content = "تموم شده";
                    return;
                }

                // A remainder of exactly 1000000 takes its own branch, which shows a fixed traffic
                // text in place of the number but still shows the days left.
                if (remainingTraffic == 1000000)
                {
                    lblactivetrafic.Content = "نامحدود";
                    lbldateactive.Content = $"{daysLeft} روز";
                    return;
                }
                lbldateactive.Content = $"{daysLeft} روز";
                // Right-to-left flow is set only in this branch, where a number is followed by
                // text.
                lblactivetrafic.FlowDirection = FlowDirection.RightToLeft;
                lblactivetrafic.Content = $"{remainingTraffic} مگابایت";
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the phone label shows the same failure text as a
                // null result.
                App.LogError("Failed to display user data", ex);
                lblphonenumber.Content = "دریافت اطلاعات ناموفق بود";
            }
        }

        public async Task<UserData?> GetUserDataAsync()
        {
            try
            {
                var address = Config.ApiBaseUrl + "/api/auth/authorize/";
                using var response = await DorviRiaApiClient.GetWithSavedTokenRenewAsync(
                    address,
                    TimeSpan.FromSeconds(20));

                // Both the non-success throw below and any network or JSON error end in the catch,
                // so callers see null for every failure.
                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    // Newtonsoft matches JSON keys to these properties without regard to case, so
                    // underscore-named keys such as plan_name fill Plan_name; a JSON body of null
                    // yields null.
                    return JsonConvert.DeserializeObject<UserData>(responseString);
                }
                else
                {
                    throw new Exception($"Error: {response.StatusCode} - {response.ReasonPhrase}");
                }
            }
            catch (Exception ex)
            {
                App.LogError("Failed to get user data", ex);
                return null;
            }


        }

        /// <summary>
        /// Deserialization target for the nested plan; DisplayUserDataAsync reads the name, session
        /// count, traffic fields and days left.
        /// </summary>
        public class ActivePlan
        {
            public string? Plan_name { get; set; }
            public int Plan_duration { get; set; }
            public int Plan_session_limit { get; set; }
            public int Plan_traffic_limit { get; set; }
            public string? Created_at { get; set; }
            public bool Streamer_mode { get; set; }
            public int Used_sessions { get; set; }
            public int Used_traffic { get; set; }
            public int Days_left { get; set; }
        }

        /// <summary>
        /// Deserialization target for the authorize response; this window shows Username and
        /// Active_plan.
        /// </summary>
        public class UserData
        {
            public string? Username { get; set; }
            public string? Email { get; set; }
            public string? First_name { get; set; }
            public string? Last_name { get; set; }
            public string? Referral_code { get; set; }
            public bool Can_get_test { get; set; }
            public bool Is_streamer { get; set; }
            public bool Is_gamenet { get; set; }
            public ActivePlan? Active_plan { get; set; }
        }

        /// <summary>
        /// Builds a comparison key from a plan name so that spelling variants match; for example,
        /// "Turbo-Pro " becomes "turbopro". Null or blank input gives an empty string.
        /// </summary>
        static string NormalizePlanNameForAccessCheck(string? planName)
        {
            if (string.IsNullOrWhiteSpace(planName))
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            // FormKC folds compatibility forms, such as full-width or presentation-form letters,
            // into their standard characters before the per-character pass.
            var value = planName.Normalize(NormalizationForm.FormKC);
            foreach (var rawChar in value)
            {
                // The Arabic yeh forms U+0649 and U+064A become U+06CC, and Arabic kaf U+0643
                // becomes U+06A9, so the two spellings compare equal.
                var normalizedChar = rawChar switch
                {
                    '\u0649' or '\u064a' => '\u06cc',
                    '\u0643' => '\u06a9',
                    _ => rawChar
                };
                var category = CharUnicodeInfo.GetUnicodeCategory(normalizedChar);
                // Drops combining marks, invisible format characters such as zero-width joiners,
                // control characters, dashes, underscores and other punctuation; whitespace is
                // skipped next.
                if (category is UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.Format
                    or UnicodeCategory.Control
                    or UnicodeCategory.DashPunctuation
                    or UnicodeCategory.ConnectorPunctuation
                    or UnicodeCategory.OtherPunctuation)
                {
                    continue;
                }

                if (char.IsWhiteSpace(normalizedChar))
                {
                    continue;
                }

                builder.Append(char.ToLowerInvariant(normalizedChar));
            }

            return builder.ToString();
        }

        static bool CanUseDiscordStatus(string? planName)
        {
            var normalizedPlan = NormalizePlanNameForAccessCheck(planName);
            if (string.IsNullOrWhiteSpace(normalizedPlan))
            {
                return false;
            }

            // Access is granted only when the key equals one of three fixed plan names; null,
            // blank or any other input returns false.
            return normalizedPlan is "توربوپرو" or "توربومکس" or "توربوگاد";
        }

        void UpdateDiscordStatusControls(string? planName)
        {
            try
            {
                var planAllowed = CanUseDiscordStatus(planName);
                App.LogInfo($"Discord status plan access check: plan='{planName ?? string.Empty}', normalized='{NormalizePlanNameForAccessCheck(planName)}', allowed={planAllowed}");

                var isVisible = planAllowed;
                DiscordStatusToggleButton.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                // The description stays collapsed on every path, and its text is cleared below
                // when the plan is allowed.
                DiscordStatusDescription.Visibility = Visibility.Collapsed;
                UpdateStatusToggleLayout();

                if (isVisible)
                {
                    Panel.SetZIndex(DiscordStatusToggleButton, 100);
                    Panel.SetZIndex(DiscordStatusDescription, 100);
                }

                if (!planAllowed)
                {
                    // For plans without access, the presence setting is forced on and the toggle
                    // stays hidden, so these users cannot turn it off.
                    EnsureDiscordStatusDefaultEnabled();
                    return;
                }

                var app = Application.Current as App;
                // Prefers the running App's live state and falls back to the stored setting when
                // Current is not an App.
                var isEnabled = app?.IsDiscordRichPresenceEnabled ?? DiscordPresenceSettings.IsEnabled;
                isLoadingDiscordStatusSetting = true;
                try
                {
                    DiscordStatusToggleButton.IsChecked = isEnabled;
                    DiscordStatusToggleButton.Content = isEnabled ? "دیسکورد روشن" : "دیسکورد خاموش";
                }
                finally
                {
                    isLoadingDiscordStatusSetting = false;
                }
                DiscordStatusDescription.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // On any failure, both Discord controls are hidden and the exception is logged as
                // ignored.
                DiscordStatusToggleButton.Visibility = Visibility.Collapsed;
                DiscordStatusDescription.Visibility = Visibility.Collapsed;
                App.LogIgnoredException("Failed to update Discord status controls", ex);
            }
        }

        void UpdateStatusToggleLayout()
        {
            // Fixed layout: the two 140-wide toggles sit side by side at top margin 350, each 44
            // from its edge, and the 292-wide Discord toggle is centred beneath them at 394.
            KillSwitchCheckBox.Width = 140;
            KillSwitchCheckBox.HorizontalAlignment = HorizontalAlignment.Right;
            KillSwitchCheckBox.Margin = new Thickness(0, 350, 44, 0);

            WiresockLacToggleButton.Width = 140;
            WiresockLacToggleButton.HorizontalAlignment = HorizontalAlignment.Left;
            WiresockLacToggleButton.Margin = new Thickness(44, 350, 0, 0);

            DiscordStatusToggleButton.Width = 292;
            DiscordStatusToggleButton.HorizontalAlignment = HorizontalAlignment.Center;
            DiscordStatusToggleButton.Margin = new Thickness(0, 394, 0, 0);
        }

        static void EnsureDiscordStatusDefaultEnabled()
        {
            // Writes the stored setting and, when the App is available, also switches the live
            // presence on.
            DiscordPresenceSettings.ForceEnabled();
            if (Application.Current is App app)
            {
                app.SetDiscordRichPresenceEnabled(true);
            }
        }

        void DiscordStatusToggleButton_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoadingDiscordStatusSetting)
            {
                return;
            }

            try
            {
                // The plan is read back from lblplan, so the check sees the displayed name; the
                // no-plan text placed there fails it.
                var planName = lblplan.Content?.ToString();
                // If the plan has no access, the setting is forced on and the controls are
                // refreshed, which hides the toggle.
                if (!CanUseDiscordStatus(planName))
                {
                    EnsureDiscordStatusDefaultEnabled();
                    UpdateDiscordStatusControls(planName);
                    return;
                }

                var isEnabled = DiscordStatusToggleButton.IsChecked == true;
                // Goes through the App when it is available so the live presence follows the
                // toggle; otherwise only the stored setting changes.
                if (Application.Current is App app)
                {
                    app.SetDiscordRichPresenceEnabled(isEnabled);
                }
                else
                {
                    DiscordPresenceSettings.IsEnabled = isEnabled;
                }
                UpdateDiscordStatusControls(planName);
            }
            catch (Exception ex)
            {
                App.LogError("Failed to toggle Discord status from user info: " + ex.Message);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the link with the system's default handler, and setting
            // Handled stops the Hyperlink's own navigation.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.ToString(),
                UseShellExecute = true
            });
            e.Handled = true;
        }
    }
}
