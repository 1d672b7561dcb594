/*
 * Runs the login window from start to hand-off. On load it first fetches update.json and, if an
 * update or upgrade is needed, swaps the form for the update screen and stops. Otherwise it
 * restores the username, password and token that were saved as DPAPI-protected files in the user's
 * AppData folder. A saved token is checked against the authorize endpoint; on 401/403 a fresh
 * token is requested by signing in again with the saved credentials. A manual login posts the
 * username, password and a hardware serial, then saves the returned token and both credentials.
 * The static isProcessing flag and the savedCredentialsLoading field keep a second login from
 * starting while one is running. After a successful login, MainPage opens and this window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelneVia.DorviRia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelneVia.Page
{
    /// <summary>
    ///     Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        #region Fields and Properties

        /// <summary>
        /// Static, so it is shared by every LoginWindow instance. TokenLoginAsync and
        /// LoginScreenAsync set it on entry and clear it when they finish.
        /// SetSavedCredentialsLoading and StartManualLoginAsync read it so they do not disturb a
        /// login that is running.
        /// </summary>
        private static bool isProcessing = false;

        // Added this for encryption and decryption state data
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("aR@nd0mStr1nGf0rEntropY!");
        /// <summary>
        /// Backing field for Token. It is set only after a successful authorize call, sign-in or
        /// token renewal.
        /// </summary>
        private static string _token;

        /// <summary>
        /// The sign-in response body is deserialized into this type. Only Token is read, and
        /// Newtonsoft ignores any other JSON fields by default.
        /// </summary>
        public class LoginResponse
        {
            public string Token { get; set; }
        }

        /// <summary>
        /// These six fields hold the version, link and SHA-256 values that CheckForUpdateAsync
        /// copies from update.json. They are exposed through the static properties in the
        /// CheckUpdate region.
        /// </summary>
        private static string _updateVersion;
        private static string _upgradeVersion;
        private static string _upgradeLink;
        private static string _updateLink;
        private static string _updateSha256;
        private static string _upgradeSha256;

        /// <summary>
        /// Set by LoginScreenAsync from the trimmed username box when a manual login starts; it is
        /// not set by the token path.
        /// </summary>
        public static string Username { get; internal set; }

        #region starup

        /// <summary>
        /// Exceptions are logged and not rethrown, so a failure part-way through leaves a window
        /// that may be only partly initialized but is still returned.
        /// </summary>
        public LoginWindow()
        {
            try
            {
                // The app version 4.2 is written as a literal here and again in
                // CheckForUpdateAsync's upgrade comparison and log line.
                App.LogInfo(
                    $"Login window initialization started. App version: 4.2; executable file version: {GetExecutableFileVersion()}");
                InitializeComponent();
                AppDnsFallback.ClearDnsCache();
                // The DNS warmup is started without being awaited, so the constructor returns
                // before it finishes. SafeFireAndForget receives the task together with a label
                // for failures.
                App.SafeFireAndForget(AppDnsFallback.WarmupKnownAppDomainsAsync(), "Initial app DNS warmup failed");

                // Center the window on the primary screen
                Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
                // Centers using the design-time Width and Height. For example, a 1920-pixel-wide
                // screen and a 400-pixel-wide window give Left = (1920 - 400) / 2 = 760.
                Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;

                // This subscription is removed in OnClosed, so a login window that has already
                // closed does not run the exit handler.
                Application.Current.Exit += Application_Exit;
            }
            catch (Exception ex)
            {
                App.LogErrorToFile(ex);
            }
        }

        /// <summary>
        /// The Exit event handler must be synchronous, so it starts the async work and hands the
        /// task to SafeFireAndForget.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e) =>
            App.SafeFireAndForget(ApplicationExitAsync(sender, e), "Login window exit failed");

        /// <summary>
        /// Returns "unknown" when the process has no main module path, when the file is missing,
        /// when its FileVersion is blank, or when reading it throws. In every other case it returns
        /// the file version of the running executable.
        /// </summary>
        private static string GetExecutableFileVersion()
        {
            try
            {
                var executablePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
                {
                    return "unknown";
                }

                var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                return string.IsNullOrWhiteSpace(versionInfo.FileVersion) ? "unknown" : versionInfo.FileVersion;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read executable file version", ex);
                return "unknown";
            }
        }

        /// <summary>
        /// Runs on application exit. It disconnects the transport first, then closes every open
        /// window; this login window is among them, and its OnClosed then removes this handler.
        /// </summary>
        private async Task ApplicationExitAsync(object sender, ExitEventArgs e)
        {
            try
            {
                // The disconnect is attempted only when the session snapshot reports that the
                // transport is running.
                if (ConnectionSession.Snapshot().IsTransportRunning)
                {
                    await Protocol.DisconnectWiresockSdkAsync();
                }

                // ToList copies the window collection first, because closing a window removes it
                // from Application.Current.Windows while the loop is still running.
                foreach (var window in Application.Current.Windows.Cast<Window>().ToList())
                {
                    // Each close has its own try, so one window that throws does not stop the
                    // others from closing.
                    try
                    {
                        window.Close();
                    }
                    catch (Exception ex)
                    {
                        App.LogIgnoredException("Failed to close window during login exit", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogErrorToFile(ex);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            Application.Current.Exit -= Application_Exit;
            base.OnClosed(e);
        }


        /// <summary>
        /// Opens MainPage 444 pixels to the left of this window at the same Top, then closes this
        /// window. For example, a login Left of 800 places MainPage at Left 356.
        /// </summary>
        private void MoveToMainPage()
        {
            // Create a new window for MainPage
            var mainPage = new MainPage
            {
                // Set the window properties for MainPage
                Left = Left - 444,
                Top = Top
            };
            // MainWindow is switched to MainPage before this window closes, so the application's
            // main window never refers to the closed login window.
            Application.Current.MainWindow = mainPage;

            // The Loaded handler clears MainPage.LogoutProcessActive and sets MainPage's opacity
            // once it has loaded.
            mainPage.Loaded += MainPage_Loaded;

            // MainPage is shown before this window starts closing, so at least one window stays
            // open throughout the switch.
            mainPage.Show();

            // Create a fade-out animation for LoginWindow
            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0)
            };

            // Close the LoginWindow when the fade-out animation is completed
            fadeOutAnimation.Completed += (s, _) => { Close(); };

            // Apply the fade-out animation to the LoginWindow's opacity
            BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        /// <summary>
        /// The sender is cast to MainPage, so this handler is only valid on MainPage instances. A
        /// zero-length animation from 0 to 1 sets the opacity straight to fully visible.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            MainPage.LogoutProcessActive = false;
            // Create a fade-in animation for MainPage
            var fadeInAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0));

            // Apply the fade-in animation to the MainPage's opacity
            ((MainPage)sender).BeginAnimation(OpacityProperty, fadeInAnimation);
        }

        #endregion

        /// <summary>
        /// The window has no system title bar to drag by, so it follows the thumb's drag deltas
        /// pixel for pixel.
        /// </summary>
        private void DraggableThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            Left += e.HorizontalChange;
            Top += e.VerticalChange;
        }

        /// <summary>
        /// Hides every window of the application instead of closing them, so the process and any
        /// connection keep running. MainPage.IsFormHidden records that the forms are hidden.
        /// </summary>
        private void CloseWindow(object sender, MouseButtonEventArgs e)
        {
            // Set IsFormHidden to true when hiding the window
            MainPage.IsFormHidden = true;
            foreach (Window window in Application.Current.Windows)
            {
                // Hide every open window
                window.Hide();
            }
        }

        private void MinimizeWindow(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Starts as true so that a click or Enter press arriving before the Loaded work finishes
        /// is ignored by StartManualLoginAsync.
        /// </summary>
        private bool savedCredentialsLoading = true;

        /// <summary>
        /// Shows the credential-loading overlay and hides the form while saved data is read, or
        /// does the reverse. Hidden is used rather than Collapsed so the layout does not shift.
        /// </summary>
        private void SetSavedCredentialsLoading(bool isLoading)
        {
            savedCredentialsLoading = isLoading;
            CredentialLoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;

            var visibility = isLoading ? Visibility.Hidden : Visibility.Visible;
            fieldusername.Visibility = visibility;
            fieldpassword.Visibility = visibility;
            uptxtusername.Visibility = visibility;
            uptxtpassword.Visibility = visibility;
            txtUsername.Visibility = visibility;
            txtPassword.Visibility = visibility;
            BtnLogin.Visibility = visibility;
            Vorood.Visibility = visibility;

            // The boxes are also disabled and made transparent, so they cannot take focus or
            // typing while hidden behind the overlay.
            txtUsername.IsEnabled = !isLoading;
            txtPassword.IsEnabled = !isLoading;
            txtUsername.Opacity = isLoading ? 0 : 1;
            txtPassword.Opacity = isLoading ? 0 : 1;

            // While loading, the button and every error or status fill stay off, so no stale
            // message shows through the overlay.
            if (isLoading)
            {
                BtnLogin.IsEnabled = false;
                lblerror.Visibility = Visibility.Hidden;
                lblerroruser.Visibility = Visibility.Hidden;
                filred.Visibility = Visibility.Hidden;
                fillgree.Visibility = Visibility.Hidden;
                Mouse.OverrideCursor = Cursors.Arrow;
            }
            else if (!isProcessing)
            {
                BtnLogin.IsEnabled = true;
                // Restores the button label, which StartManualLoginAsync collapses when a manual
                // login starts.
                Vorood.Content = "ورود";
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Typing in the username box clears a visible invalid-credentials message.
        /// </summary>
        private void MyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            HideCredentialErrorIfVisible();
        }

        /// <summary>
        /// Changing the password likewise clears a visible invalid-credentials message.
        /// </summary>
        private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            HideCredentialErrorIfVisible();
        }

        /// <summary>
        /// Acts only while the invalid-credentials label shown by ShowInvalidCredentialsAsync is
        /// visible. It brings back the field outlines that method hid and removes the red fill.
        /// </summary>
        private void HideCredentialErrorIfVisible()
        {
            if (lblerroruser.Visibility != Visibility.Visible)
            {
                return;
            }

            fieldpassword.Visibility = Visibility.Visible;
            fieldusername.Visibility = Visibility.Visible;
            lblerroruser.Visibility = Visibility.Hidden;
            filred.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The token currently in use, shared statically. It is set by TokenLoginAsync,
        /// LoginScreenAsync and RenewSavedTokenAsync.
        /// </summary>
        public static string Token
        {
            get { return _token; }
            set { _token = value; }
        }

        /// <summary>
        /// The Loaded event handler is synchronous, so the async startup flow runs fire-and-forget.
        /// </summary>
        private void LoginWindowMain_Loaded(object sender, RoutedEventArgs e)
        {
            App.SafeFireAndForget(LoginWindowMainLoadedAsync(sender, e), "Login window loaded failed");
        }

        /// <summary>
        /// The startup order is: clip the window, show the overlay, check for an update, then
        /// restore saved data, then either log in with the token or reset to the idle form. The
        /// update check comes first so an outdated client stops before any login request is sent.
        /// </summary>
        private async Task LoginWindowMainLoadedAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clips the window to a rectangle with corners of radius 24, sized from the actual
                // rendered width and height.
                Clip = new RectangleGeometry
                {
                    Rect = new Rect(0, 0, ActualWidth, ActualHeight), RadiusX = 24, RadiusY = 24
                };

                SetSavedCredentialsLoading(true);
                // Awaiting an empty delegate at Render priority lets the dispatcher paint the
                // overlay before the update check begins.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                var needsUpdate = false;
                try
                {
                    // If the update check throws, the exception is logged and treated as no update
                    // needed, so login still proceeds.
                    needsUpdate = await CheckForUpdateAsync();
                }
                catch (Exception updateEx)
                {
                    App.LogWarning($"Update check crashed, continuing login: {updateEx.Message}");
                }

                if (needsUpdate)
                {
                    // The flag and overlay are cleared directly here. Calling
                    // SetSavedCredentialsLoading(false) would make the login fields visible again
                    // on top of the update screen.
                    savedCredentialsLoading = false;
                    CredentialLoadingOverlay.Visibility = Visibility.Collapsed;
                    return;
                }

                var username = LoadSecureData("Username");
                var password = LoadSecureData("Password");
                // Both saved values must be non-empty to fill the form. A saved username without a
                // password, or the reverse, is ignored.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    txtUsername.Text = username;
                    txtPassword.Password = password;
                }

                // LoadSecureData returns null and deletes the file if the token cannot be
                // decrypted. In that case this path falls through to the idle form.
                var token = LoadSecureData("Token");

                SetSavedCredentialsLoading(false);

                // A saved token starts an automatic login. The button is disabled and the spinner
                // shown, with a 500 ms pause before the request is sent.
                if (!string.IsNullOrEmpty(token))
                {
                    BtnLogin.IsEnabled = false;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    LoadingControl.Visibility = Visibility.Visible;
                    Vorood.Visibility = Visibility.Hidden;
                    await Task.Delay(500);
                    await TokenLoginAsync();
                }
                else
                {
                    ResetLoginUi();
                }
            }
            catch (Exception ex)
            {
                // On any failure the overlay is removed, then HandleErrorAsync shows an error for
                // five seconds and resets the form.
                SetSavedCredentialsLoading(false);
                App.LogError($"Login window loaded error: {ex.Message}");
                await HandleErrorAsync();
            }
        }


        /// <summary>
        /// Tries the saved token against the authorize endpoint with a 20-second timeout. On 401 or
        /// 403 it tries to renew the token. Any outcome other than reaching MainPage ends with
        /// ResetLoginUi in the finally block.
        /// </summary>
        private async Task TokenLoginAsync()
        {
            if (isProcessing)
            {
                return;
            }

            isProcessing = true;
            BtnLogin.IsEnabled = false;
            // Tells the finally block whether to reset the form. It is set just before
            // MoveToMainPage, because that call closes this window.
            var movedToMainPage = false;

            try
            {
                // The token is read from disk again instead of using the value from the Loaded
                // flow, so this method also works when called on its own.
                var token = LoadSecureData("Token");
                if (string.IsNullOrEmpty(token))
                {
                    App.LogWarning("Token not found, user needs to login again");
                    ResetLoginUi();
                    return;
                }

                using (var response = await DorviRiaApiClient.GetAuthorizedAsync(
                    $"{Config.ApiBaseUrl}/api/auth/authorize/",
                    token,
                    TimeSpan.FromSeconds(20)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        Token = token;
                        await ShowLoginSuccessAsync();
                        movedToMainPage = true;
                        MoveToMainPage();
                        return;
                    }

                    // A rejected token is not deleted yet. RenewSavedTokenAsync first tries to
                    // sign in again with the saved username and password.
                    if (IsSavedTokenRejected(response.StatusCode))
                    {
                        App.LogWarning(
                            $"Saved token authorization was rejected with status code: {response.StatusCode}. Trying token renew.");
                        if (await RenewSavedTokenAsync())
                        {
                            await ShowLoginSuccessAsync();
                            movedToMainPage = true;
                            MoveToMainPage();
                            return;
                        }

                        // Deleting the token means the next start does not try it again. The saved
                        // username and password are kept.
                        DeleteSecureData("Token");
                        await ShowTemporaryLoginErrorAsync("دوباره وارد شوید");
                        return;
                    }

                    // Any other status, such as 404 or a 5xx, keeps the token and shows a message
                    // chosen from the status code.
                    App.LogError($"Saved token authorization failed with status code: {response.StatusCode}");
                    await ShowTemporaryLoginErrorAsync(BuildSavedTokenLoginErrorMessage(response.StatusCode));
                }
            }
            catch (TaskCanceledException timeoutException)
            {
                // A timeout deletes the saved token, so the next start will not log in
                // automatically. The network-error branch below keeps the token.
                App.LogWarning($"Saved token login timeout: {timeoutException.Message}");
                DeleteSecureData("Token");
                await ShowTemporaryLoginErrorAsync("اتصال زمان‌بر شد");
            }
            catch (HttpRequestException httpException)
            {
                App.LogWarning("Saved token login network error", httpException);
                await ShowTemporaryLoginErrorAsync("اتصال به سرور نشد");
            }
            catch (Exception ex)
            {
                App.LogError($"Saved token login error: {ex.Message}");
                await ShowTemporaryLoginErrorAsync("خطای ورود");
            }
            finally
            {
                // ShowTemporaryLoginErrorAsync has already waited its five seconds by this point,
                // so the reset follows the message.
                if (!movedToMainPage)
                {
                    ResetLoginUi();
                }

                isProcessing = false;
            }
        }

        /// <summary>
        /// Only 401 and 403 count as a rejected token, and only these two lead to the renewal
        /// attempt.
        /// </summary>
        private static bool IsSavedTokenRejected(HttpStatusCode statusCode) =>
            statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden;

        /// <summary>
        /// Any 5xx gives the server-error message, 404 gives the service-not-found message, and
        /// anything else gives the generic login error. For example, 503 maps to the server message
        /// and 400 to the generic one.
        /// </summary>
        private static string BuildSavedTokenLoginErrorMessage(HttpStatusCode statusCode)
        {
            if ((int)statusCode >= 500)
            {
                return "خطای سرور؛ بعداً تلاش کنید";
            }

            if (statusCode == HttpStatusCode.NotFound)
            {
                return "سرویس ورود پیدا نشد";
            }

            return "خطای ورود";
        }

        /// <summary>
        /// Encrypts the value with DPAPI for the current Windows user, passing the entropy bytes,
        /// and writes it over any existing file for the key. Errors are logged and swallowed, so
        /// callers never see a failed write.
        /// </summary>
        public static void SaveSecureData(string key, string value)
        {
            try
            {
                // Encrypt the data before saving
                var encryptedData = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(value),
                    entropy,
                    DataProtectionScope.CurrentUser);

                // Save the encrypted data to a file
                File.WriteAllBytes(GetFilePath(key), encryptedData);
            }
            catch (Exception ex)
            {
                App.LogError("Failed to save secure data", ex);
            }
        }

        /// <summary>
        /// Returns the decrypted text, or null when the file does not exist or reading or
        /// decrypting fails. On failure the file is deleted, so a file that cannot be decrypted
        /// (for example one written by another user) is not retried on every start.
        /// </summary>
        public static string LoadSecureData(string key)
        {
            try
            {
                var filePath = GetFilePath(key);
                if (File.Exists(filePath))
                {
                    // Read the encrypted data from the file
                    var encryptedData = File.ReadAllBytes(filePath);

                    // Decrypt the data before returning it
                    var decryptedData = ProtectedData.Unprotect(
                        encryptedData,
                        entropy,
                        DataProtectionScope.CurrentUser);

                    return Encoding.UTF8.GetString(decryptedData);
                }
            }
            catch (CryptographicException cryptoEx)
            {
                App.LogError($"Cryptographic error while loading secure data: {cryptoEx.Message}");
                DeleteSecureData(key);
            }
            catch (Exception ex)
            {
                App.LogError($"Error loading secure data: {ex.Message}");
                DeleteSecureData(key);
            }

            return null;
        }

        /// <summary>
        /// A missing file is not an error. Every exception is logged and swallowed.
        /// </summary>
        public static void DeleteSecureData(string key)
        {
            try
            {
                var filePath = GetFilePath(key);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                App.LogWarning($"Access denied while deleting secure data: {uae.Message}");
            }
            catch (IOException ioex)
            {
                App.LogWarning($"I/O error while deleting secure data: {ioex.Message}");
            }
            catch (Exception ex)
            {
                App.LogError($"Unexpected error while deleting secure data: {ex.Message}");
            }
        }

        /// <summary>
        /// The key is used directly as the file name in the roaming ApplicationData folder. For
        /// example, "Token" becomes …\AppData\Roaming\Token on a default Windows profile.
        /// </summary>
        private static string GetFilePath(string key)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), key);
        }

        /// <summary>
        /// Null or blank values are skipped, so an existing file is left as it is rather than
        /// overwritten with an empty value.
        /// </summary>
        private void SafeSaveSecureData(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            SaveSecureData(key, value);
        }


        /// <summary>
        /// Signs in with the typed username and password plus the hardware serial. On success it
        /// saves the token and both credentials, then moves to MainPage. Failures show either the
        /// invalid-credentials state or a five-second message. The finally block re-enables the
        /// button and clears isProcessing.
        /// </summary>
        private async Task LoginScreenAsync()
        {
            if (isProcessing)
            {
                return;
            }

            isProcessing = true;
            // The username is trimmed, but the password is sent exactly as typed.
            Username = txtUsername.Text?.Trim();
            var password = txtPassword.Password;
            BtnLogin.IsEnabled = false;

            try
            {
                ShowLoadingControl();
                // Yields at Render priority so the spinner is painted before the hardware serial
                // is read and the request is sent.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                // The hardware serial is computed on a thread-pool thread, not the UI thread.
                var hardwareSerial = await Task.Run(() => MainPage.GetHardwareSerial());

                var request = new { username = Username, password = password, device = hardwareSerial };

                using (var response = await DorviRiaApiClient.PostJsonAsync(
                    $"{Config.ApiBaseUrl}/api/auth/signin/",
                    request,
                    TimeSpan.FromSeconds(20)))
                {
                    // The body is read before the status is checked, because the failure branch
                    // builds its message from it.
                    var responseString = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            fieldpassword.Visibility = Visibility.Hidden;
                            fieldusername.Visibility = Visibility.Hidden;
                            lblerroruser.Visibility = Visibility.Hidden;
                            lblerror.Visibility = Visibility.Hidden;
                            filred.Visibility = Visibility.Hidden;
                            fillgree.Visibility = Visibility.Visible;
                        });

                        // A successful status alone is not enough. The body must also contain a
                        // non-blank token, or the missing-token message is shown.
                        var responseObject = JsonConvert.DeserializeObject<LoginResponse>(responseString);

                        if (!string.IsNullOrWhiteSpace(responseObject?.Token))
                        {
                            Token = responseObject.Token;
                            // The three values go to separate files in parallel. SaveSecureData
                            // catches its own exceptions, so WhenAll does not fault when one write
                            // fails.
                            await Task.WhenAll(
                                Task.Run(() => SafeSaveSecureData("Token", Token)),
                                Task.Run(() => SafeSaveSecureData("Username", Username)),
                                Task.Run(() => SafeSaveSecureData("Password", password)));
                            await ShowLoginSuccessAsync();
                            MoveToMainPage();
                        }
                        else
                        {
                            App.LogWarning("Manual login response did not include a token");
                            await ShowTemporaryLoginErrorAsync("پاسخ سرور معتبر نیست");
                        }
                    }
                    else
                    {
                        // Both checks use the same rules. When the message built here is the fixed
                        // invalid-credentials phrase, that phrase contains one of the Persian
                        // substrings IsInvalidCredentialsError looks for, so the next check is
                        // true as well.
                        var errorMessage = BuildManualLoginErrorMessage(response, responseString);
                        App.LogError(
                            $"Manual login failed with status code {(int)response.StatusCode} ({response.StatusCode}): {errorMessage}");

                        if (IsInvalidCredentialsError(response, errorMessage))
                        {
                            await ShowInvalidCredentialsAsync();
                        }
                        else
                        {
                            await ShowTemporaryLoginErrorAsync(errorMessage);
                        }
                    }
                }
            }
            catch (TaskCanceledException timeoutException)
            {
                App.LogWarning($"Manual login timeout: {timeoutException.Message}");
                await ShowTemporaryLoginErrorAsync("اتصال زمان‌بر شد");
            }
            catch (HttpRequestException httpException)
            {
                App.LogWarning("Manual login network error", httpException);
                await ShowTemporaryLoginErrorAsync("اتصال به سرور نشد");
            }
            catch (Exception ex)
            {
                App.LogError($"Manual login unexpected error: {ex.Message}");
                await ShowTemporaryLoginErrorAsync("خطای ورود");
            }
            finally
            {
                // Runs after success too, once MoveToMainPage has already closed this window.
                // isProcessing is cleared here so a later attempt can run.
                await Dispatcher.InvokeAsync(() =>
                {
                    BtnLogin.IsEnabled = true;
                    isProcessing = false;
                });
            }
        }

        /// <summary>
        /// Signs in again with the saved username and password to get a new token. On success it
        /// sets Token and saves the token file. It returns false when either credential is missing,
        /// when the status is not a success, when the response has no token, or when anything
        /// throws. It never deletes files itself.
        /// </summary>
        public static async Task<bool> RenewSavedTokenAsync()
        {
            try
            {
                var username = LoadSecureData("Username");
                var password = LoadSecureData("Password");

                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                {
                    App.LogError("Cannot renew token because saved credentials are missing");
                    return false;
                }

                var hardwareSerial = await Task.Run(() => MainPage.GetHardwareSerial());
                var request = new { username = username, password = password, device = hardwareSerial };

                using (var response = await DorviRiaApiClient.PostJsonAsync(
                    $"{Config.ApiBaseUrl}/api/auth/signin/",
                    request,
                    TimeSpan.FromSeconds(20)))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        App.LogError($"Token renew failed with status code: {response.StatusCode}");
                        return false;
                    }

                    var responseString = await response.Content.ReadAsStringAsync();
                    var responseObject = JsonConvert.DeserializeObject<LoginResponse>(responseString);
                    if (string.IsNullOrWhiteSpace(responseObject?.Token))
                    {
                        App.LogWarning("Token renew response did not include a token");
                        return false;
                    }

                    Token = responseObject.Token;
                    SaveSecureData("Token", Token);
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.LogError($"Token renew error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Tries to read the body as JSON. For an object, the preferred keys are checked in order,
        /// ignoring case, and the first non-blank string wins. Otherwise the first string anywhere
        /// in the document is used. For example, {"non_field_errors":["Unable to log in with
        /// provided credentials."]} yields that sentence.
        /// </summary>
        private static string ExtractFirstErrorMessage(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return null;
            }

            var trimmed = errorMessage.Trim();

            try
            {
                var root = JToken.Parse(trimmed);
                if (root is JObject rootObject)
                {
                    var preferredProperties = new[]
                    {
                        "message",
                        "detail",
                        "error",
                        "errors",
                        "non_field_errors",
                        "username",
                        "password"
                    };

                    foreach (var propertyName in preferredProperties)
                    {
                        if (rootObject.TryGetValue(propertyName, StringComparison.OrdinalIgnoreCase, out var token))
                        {
                            var value = ExtractFirstStringFromToken(token);
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                return value.Trim();
                            }
                        }
                    }
                }

                // Also covers a JSON array or scalar at the root, and objects whose preferred keys
                // hold nothing usable.
                var raw = ExtractFirstStringFromToken(root);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    return raw.Trim();
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to parse API error message", ex);
            }

            // Reached when parsing fails or no string was found. The raw text is kept only when it
            // is at most 120 characters, so a long HTML error page gives null, while a short body
            // such as {} is returned as it stands.
            return trimmed.Length <= 120 ? trimmed : null;
        }

        /// <summary>
        /// Searches depth-first. A string is returned as it is. Arrays and objects return their
        /// first non-blank nested value. Other scalars return their ToString form, for example 5
        /// becomes "5". Null and JSON null return null.
        /// </summary>
        private static string ExtractFirstStringFromToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                return token.ToString();
            }

            if (token is JArray arr)
            {
                foreach (var item in arr)
                {
                    var nested = ExtractFirstStringFromToken(item);
                    if (!string.IsNullOrWhiteSpace(nested))
                    {
                        return nested;
                    }
                }

                return null;
            }

            if (token is JObject obj)
            {
                foreach (var property in obj.Properties())
                {
                    var nested = ExtractFirstStringFromToken(property.Value);
                    if (!string.IsNullOrWhiteSpace(nested))
                    {
                        return nested;
                    }
                }

                return null;
            }

            return token.ToString();
        }

        /// <summary>
        /// Checks in this order: invalid credentials give the fixed phrase; then any message from
        /// the body; then the no-response message; then 5xx, 403 and 404; then a generic failure.
        /// For example, 403 with an empty body passes every invalid-credentials rule and ends at
        /// the access-denied text.
        /// </summary>
        private static string BuildManualLoginErrorMessage(HttpResponseMessage response, string responseString)
        {
            var explicitMessage = ExtractFirstErrorMessage(responseString);
            if (IsInvalidCredentialsError(response, explicitMessage))
            {
                return "نام کاربری یا کلمه عبور اشتباه است";
            }

            if (!string.IsNullOrWhiteSpace(explicitMessage))
            {
                return explicitMessage;
            }

            if (response == null)
            {
                return "اتصال به سرور نشد";
            }

            var code = (int)response.StatusCode;
            if (code >= 500)
            {
                return "خطای سرور؛ بعداً تلاش کنید";
            }

            if (code == 403)
            {
                return "دسترسی به این حساب مجاز نیست";
            }

            if (code == 404)
            {
                return "سرویس ورود پیدا نشد";
            }

            return "ورود ناموفق بود";
        }

        /// <summary>
        /// Returns true for 401 whatever the message, and for 400 or 422 with a blank message. It
        /// also returns true for any listed English or Persian phrase, for 400 or 422 when the
        /// message mentions "credential", and for a message that mentions the username together
        /// with a password word. For example, 400 with "Invalid credentials." is true, and so is a
        /// 500 saying "user not found", because the phrase rules ignore the status.
        /// </summary>
        private static bool IsInvalidCredentialsError(HttpResponseMessage response, string message)
        {
            // A null response counts as status 0, so only the message-based rules can match.
            var statusCode = (int)(response?.StatusCode ?? 0);
            // Lowercasing with the invariant culture makes the English phrases match whatever
            // their case, and it leaves the Persian text unchanged.
            var normalized = (message ?? string.Empty).Trim().ToLowerInvariant();

            if (statusCode == (int)HttpStatusCode.Unauthorized)
            {
                return true;
            }

            if ((statusCode == (int)HttpStatusCode.BadRequest || statusCode == 422) &&
                string.IsNullOrWhiteSpace(normalized))
            {
                return true;
            }

            if (normalized.Contains("unable to log in") ||
                normalized.Contains("provided credentials") ||
                normalized.Contains("invalid credentials") ||
                normalized.Contains("no active account found") ||
                normalized.Contains("invalid username") ||
                normalized.Contains("invalid password") ||
                normalized.Contains("incorrect password") ||
                normalized.Contains("wrong password") ||
                normalized.Contains("user not found") ||
                normalized.Contains("account not found") ||
                normalized.Contains("حساب کاربری یافت نشد") ||
                normalized.Contains("نام کاربری یا کلمه عبور") ||
                normalized.Contains("نام کاربری و یا کلمه عبور") ||
                normalized.Contains("کلمه عبور اشتباه") ||
                normalized.Contains("رمز عبور اشتباه") ||
                normalized.Contains("پسورد اشتباه") ||
                normalized.Contains("معتبر نیست"))
            {
                return true;
            }

            if (statusCode == (int)HttpStatusCode.BadRequest || statusCode == 422)
            {
                if (normalized.Contains("credential"))
                {
                    return true;
                }
            }

            if (normalized.Contains("نام کاربری"))
            {
                if (normalized.Contains("کلمه عبور") || normalized.Contains("رمز") || normalized.Contains("پسورد"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the form to its idle state: status controls and errors hidden, fields and button
        /// shown, cursor override cleared. It finishes by clearing the credential-loading state so
        /// the inputs are visible again.
        /// </summary>
        private void ResetLoginUi()
        {
            Success.Visibility = Visibility.Hidden;
            LoadingControl.Visibility = Visibility.Hidden;
            Khata.Visibility = Visibility.Hidden;
            lblerror.Visibility = Visibility.Hidden;
            lblerroruser.Visibility = Visibility.Hidden;
            filred.Visibility = Visibility.Hidden;
            fillgree.Visibility = Visibility.Hidden;
            fieldpassword.Visibility = Visibility.Visible;
            fieldusername.Visibility = Visibility.Visible;
            BtnLogin.Visibility = Visibility.Visible;
            BtnLogin.IsEnabled = true;
            // RGB 255, 184, 0 is the same amber as the "#FFB800" used in the other helpers.
            BtnLogin.Background = new SolidColorBrush(Color.FromRgb(255, 184, 0));
            Vorood.Visibility = Visibility.Visible;
            Vorood.Content = "ورود";
            Mouse.OverrideCursor = null;
            SetSavedCredentialsLoading(false);
        }

        /// <summary>
        /// Shows the invalid-credentials message with the red fill and hides the field outlines.
        /// This state stays until the user edits a field, which triggers
        /// HideCredentialErrorIfVisible. The button is left enabled.
        /// </summary>
        private async Task ShowInvalidCredentialsAsync()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                Success.Visibility = Visibility.Hidden;
                LoadingControl.Visibility = Visibility.Hidden;
                Khata.Visibility = Visibility.Hidden;

                lblerror.Visibility = Visibility.Hidden;
                lblerroruser.Content = "!نام کاربری یا کلمه عبور اشتباه است";
                lblerroruser.Visibility = Visibility.Visible;
                filred.Visibility = Visibility.Visible;
                fillgree.Visibility = Visibility.Hidden;

                fieldpassword.Visibility = Visibility.Hidden;
                fieldusername.Visibility = Visibility.Hidden;
                BtnLogin.Visibility = Visibility.Visible;
                BtnLogin.IsEnabled = true;
                BtnLogin.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FFB800"));

                Vorood.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = null;
            });
        }

        /// <summary>
        /// Shows the message with a red button for five seconds, then restores the amber button and
        /// the fields. A blank message falls back to the connection-failure text. The caller is
        /// still inside its try while this waits, so isProcessing stays set and clicks are ignored
        /// during the five seconds.
        /// </summary>
        private async Task ShowTemporaryLoginErrorAsync(string message)
        {
            Success.Visibility = Visibility.Hidden;
            LoadingControl.Visibility = Visibility.Hidden;
            Khata.Visibility = Visibility.Hidden;

            lblerroruser.Visibility = Visibility.Hidden;
            filred.Visibility = Visibility.Hidden;
            fillgree.Visibility = Visibility.Hidden;

            lblerror.Visibility = Visibility.Visible;
            Vorood.Visibility = Visibility.Hidden;
            // A null or whitespace message falls back to the connection-failure text, so the label
            // is never left empty.
            lblerror.Content = string.IsNullOrWhiteSpace(message) ? "اتصال به سرور نشد" : message;
            Mouse.OverrideCursor = Cursors.Arrow;
            BtnLogin.Visibility = Visibility.Visible;
            BtnLogin.Background = new SolidColorBrush(Colors.Red);

            await Task.Delay(TimeSpan.FromSeconds(5));

            lblerror.Visibility = Visibility.Hidden;
            Mouse.OverrideCursor = null;
            BtnLogin.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB800"));

            fieldpassword.Visibility = Visibility.Visible;
            fieldusername.Visibility = Visibility.Visible;
            BtnLogin.Visibility = Visibility.Visible;
            Vorood.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// Used when the startup flow throws. It hides the button, shows the error controls and a
        /// retry message for five seconds, then calls ResetLoginUi.
        /// </summary>
        private async Task HandleErrorAsync()
        {
            Success.Visibility = Visibility.Hidden;
            LoadingControl.Visibility = Visibility.Hidden;
            Khata.Visibility = Visibility.Visible;
            lblerroruser.Visibility = Visibility.Hidden;
            filred.Visibility = Visibility.Hidden;
            fillgree.Visibility = Visibility.Hidden;
            BtnLogin.Visibility = Visibility.Hidden;
            Vorood.Visibility = Visibility.Hidden;

            lblerror.Content = "خطای ورود؛ دوباره تلاش کنید";
            lblerror.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Arrow;

            await Task.Delay(TimeSpan.FromSeconds(5));

            ResetLoginUi();
        }

        /// <summary>
        /// Clicks are routed through StartManualLoginAsync, which ignores them while a login is
        /// running or saved data is still loading.
        /// </summary>
        private void BtnLogin_Click(object sender, MouseButtonEventArgs e)
        {
            App.SafeFireAndForget(StartManualLoginAsync(), "Manual login click failed");
        }

        private void LoginWindowMain_KeyDown(object sender, KeyEventArgs e)
        {
            // Key.Return and Key.Enter are the same enum value, so this handles the Enter key.
            if (e.Key == Key.Return)
            {
                App.SafeFireAndForget(StartManualLoginAsync(), "Manual login enter key failed");
            }
        }

        /// <summary>
        /// The checks here stop a login from starting during the initial load or while another
        /// login runs. LoginScreenAsync checks isProcessing again on its own.
        /// </summary>
        private async Task StartManualLoginAsync()
        {
            if (isProcessing || savedCredentialsLoading)
            {
                return;
            }

            HideLoginButtonLabel();
            await LoginScreenAsync();
        }

        private void HideLoginButtonLabel() =>
            Vorood.Visibility = Visibility.Collapsed;

        private void ShowLoadingControl() =>
            LoadingControl.Visibility = Visibility.Visible;

        /// <summary>
        /// Fades the button background from its current color to green over 0.2 seconds and shows
        /// the success controls. It detaches the click handler so the button cannot start another
        /// login, then waits 300 ms before the caller moves on.
        /// </summary>
        private async Task ShowLoginSuccessAsync()
        {
            // Hide the loading control and show the success message
            LoadingControl.Visibility = Visibility.Collapsed;

            // Animate the color change from the current color to green
            var colorAnimation = new ColorAnimation
            {
                From =
                    ((SolidColorBrush)BtnLogin.Background)
                    .Color, // Start with the current color of the BtnLogin background
                To = (Color)ColorConverter.ConvertFromString("#02C235"), // End with green color
                Duration = TimeSpan.FromSeconds(0.2) // Animation duration of 0.2 seconds
            };
            // Background is cast to SolidColorBrush for the From value, so the button must have a
            // solid brush at this point. The helpers above assign one.
            BtnLogin.Background.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);

            // Show the success message
            Success.Visibility = Visibility.Visible;

            // A new delegate for the same method on the same instance compares equal to the one
            // already attached, so this detaches it.
            BtnLogin.RemoveHandler(MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(BtnLogin_Click));

            // Setting the override and then clearing it leaves no cursor override in effect.
            Mouse.OverrideCursor = Cursors.Arrow;
            Mouse.OverrideCursor = null;

            // Wait briefly before continuing
            await Task.Delay(300);
        }


        #endregion

        #region CheckUpdate

        /// <summary>
        /// These static properties hold the values from the last successful read of update.json, so
        /// other code can use them without this instance.
        /// </summary>
        public static string UpdateVersion
        {
            get { return _updateVersion; }
            set { _updateVersion = value; }
        }

        public static string UpgradeVersion
        {
            get { return _upgradeVersion; }
            set { _upgradeVersion = value; }
        }

        public static string UpgradeLink
        {
            get { return _upgradeLink; }
            set { _upgradeLink = value; }
        }

        public static string UpdateLink
        {
            get { return _updateLink; }
            set { _updateLink = value; }
        }

        public static string UpdateSha256
        {
            get { return _updateSha256; }
            set { _updateSha256 = value; }
        }

        public static string UpgradeSha256
        {
            get { return _upgradeSha256; }
            set { _upgradeSha256 = value; }
        }

        /// <summary>
        /// Runs on the thread pool with a 20-second cancellation. It returns true only when
        /// update.json was read and either an upgrade from 4.2 or an update is needed, and in that
        /// case it queues the switch to the update screen. Every failure returns false, which lets
        /// login continue.
        /// </summary>
        public async Task<bool> CheckForUpdateAsync()
        {
            const int timeoutSeconds = 20;

            try
            {
                return await Task.Run(async () =>
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                    {
                        try
                        {
                            var updateUrl = $"{Config.NodeBaseUrl}/download/update.json";
                            using (var response = await DorviRiaApiClient.GetAsync(updateUrl, cancellationToken: cts.Token))
                            {
                                // A status that is not a success skips both the version checks and
                                // the cleanup, and returns false.
                                if (response.IsSuccessStatusCode)
                                {
                                    var jsonString =
                                        await response
                                            .Content
                                            .ReadAsStringAsync();

                                    // Deserialize the JSON response into the UpdateInfo class
                                    var updateInfo =
                                        JsonConvert.DeserializeObject<UpdatePopup.UpdateInfo>(jsonString);

                                    // Update the relevant properties
                                    UpdateVersion = updateInfo.VersionUpdate;
                                    // All six values are stored before any comparison, so they
                                    // hold the latest file contents even when no update is needed.
                                    UpdateLink = updateInfo.UrlUpdate;
                                    UpgradeVersion = updateInfo.VersionUpgrade;
                                    UpgradeLink = updateInfo.UrlUpgrade;
                                    UpdateSha256 = updateInfo.Sha256Update;
                                    UpgradeSha256 = updateInfo.Sha256Upgrade;

                                    var upgradeNeeded =
                                        UpdatePopup.IsUpgradeNeeded("4.2", updateInfo.VersionUpgrade);
                                    var updateNeeded =
                                        UpdatePopup.IsUpdateNeeded(updateInfo.VersionUpdate);

                                    if (upgradeNeeded || updateNeeded)
                                    {
                                        // When both are needed, the upgrade is the one named in
                                        // the log.
                                        var updateType = upgradeNeeded ? "upgrade" : "update";
                                        var targetVersion = upgradeNeeded
                                            ? updateInfo.VersionUpgrade
                                            : updateInfo.VersionUpdate;
                                        App.LogInfo(
                                            $"{updateType} required: Current version 4.2, Target version {targetVersion}");
                                        // Control changes must run on the UI thread, so they are
                                        // queued there. BeginInvoke is not awaited, so true may be
                                        // returned before the update screen has appeared.
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            updatescreen.Visibility = Visibility.Visible;
                                            txtUsername.Visibility = Visibility.Hidden;
                                            txtPassword.Visibility = Visibility.Hidden;
                                            Vorood.Visibility = Visibility.Hidden;
                                            uptxtpassword.Visibility = Visibility.Hidden;
                                            uptxtusername.Visibility = Visibility.Hidden;
                                            photojet.Visibility = Visibility.Hidden;
                                            SocialMediaDiscord.Visibility = Visibility.Hidden;
                                            SocialMediaWeb.Visibility = Visibility.Hidden;
                                            ApplogoMP.Visibility = Visibility.Hidden;
                                            fieldpassword.Visibility = Visibility.Hidden;
                                            fieldusername.Visibility = Visibility.Hidden;
                                            BtnLogin.Visibility = Visibility.Hidden;
                                            usericos.Visibility = Visibility.Hidden;
                                        }));

                                        // The caller leaves the credential overlay off and stops
                                        // the startup flow when this returns true.
                                        return true;
                                    }

                                    // Leftover "old." entries in the application folder are
                                    // removed only after a successful check that finds no update
                                    // needed. An exception during cleanup reaches the outer catch
                                    // and returns false.
                                    var execDir = AppDomain.CurrentDomain.BaseDirectory;
                                    await DeleteOldFilesAndDirectoriesAsync(execDir);

                                    return false;
                                }

                                return false;
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // Only the timeout is handled here. Other exceptions leave Task.Run
                            // and are logged by the outer catch.
                            App.LogWarning("Update check request timed out");
                            return false;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                App.LogError("Update check failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes files and directories directly in the folder whose names begin with "old.", such
        /// as "old.app.dll", without looking into subfolders. Directories are removed together with
        /// their contents. The first exception stops the rest of the deletions and is passed to the
        /// caller.
        /// </summary>
        private async Task DeleteOldFilesAndDirectoriesAsync(string folderPath)
        {
            await Task.Run(() =>
            {
                // Delete files starting with "old."
                var oldFiles = Directory.GetFiles(folderPath, "old.*", SearchOption.TopDirectoryOnly);
                foreach (var oldFile in oldFiles)
                {
                    // The existence check skips an entry that disappeared between the listing and
                    // the delete.
                    if (File.Exists(oldFile))
                    {
                        File.Delete(oldFile);
                    }
                }

                // Delete directories starting with "old."
                var oldDirs = Directory.GetDirectories(folderPath, "old.*", SearchOption.TopDirectoryOnly);
                foreach (var oldDir in oldDirs)
                {
                    // As with the files, a directory already gone since the listing is skipped.
                    if (Directory.Exists(oldDir))
                    {
                        Directory.Delete(oldDir, true); // true for recursive deletion
                    }
                }
            });
        }


        #endregion
    }
}
