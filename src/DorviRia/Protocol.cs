/*
 * Connects a tunnel through an in-process SDK: it makes sure the SDK and its runtime are
 * installed, fetches a tunnel config, starts a session, and escalates through staged repairs when
 * starting fails. The install, recovery and repair paths share one semaphore, so only one of them
 * changes the installation or services at a time. Status text flows to subscribers through
 * ConnectionStatusChanged, and the running flag is mirrored into ConnectionSession. Installers,
 * uninstallers and service control run on the thread pool, elevated when the process lacks admin
 * rights. Network readiness is judged by the OS availability flag plus a real TCP probe to the app
 * server.
 */
using MelneVia.Page;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// All members are static, so the running flag, the install lock and the last-install timestamp
    /// are shared process-wide by every caller of this class.
    /// </summary>
    public class Protocol
    {
        /// <summary>
        /// Volatile because it is written from thread-pool continuations (after
        /// ConfigureAwait(false)) and read from other threads through IsWiresockRunning and
        /// IsWiresockConnectionVerified.
        /// </summary>
        private static volatile bool _isWiresockRunning;
        /// <summary>
        /// IsWiresockSdkInstalled needs an uninstall entry whose trimmed display name equals this
        /// text exactly, ignoring case, and also one matching WiresockRuntimeDisplayName.
        /// </summary>
        private const string WiresockSdkDisplayName = "WireSock Secure Connect SDK";
        private const string WiresockRuntimeDisplayName = "WireSock Secure Connect";
        /// <summary>
        /// Substring token used for loose matching of services and uninstall entries, unlike the
        /// exact display-name checks used to decide whether the SDK is installed.
        /// </summary>
        private const string WiresockProductNameToken = "WireSock";
        /// <summary>
        /// Relative path of the uninstall key, opened under both HKLM and HKCU in both the 64-bit
        /// and 32-bit registry views.
        /// </summary>
        private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Upper bound on the polling phase of WaitForNetworkReadyAfterWiresockInstallAsync; it
        /// starts after the separate 3 second initial delay, so one wait can last about 48 seconds
        /// plus probe time.
        /// </summary>
        private static readonly TimeSpan WiresockPostInstallNetworkTimeout = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan WiresockPostInstallInitialDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Polling budget for WaitForTemporaryNetworkRecoveryAsync; the same 1.5 second retry delay
        /// is used between polls and again after each recovery wait.
        /// </summary>
        private static readonly TimeSpan TemporaryNetworkRecoveryTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan TemporaryNetworkRetryDelay = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Bounds DisconnectWiresockSdkAsync's wait for StopAsync, and is also used as the
        /// cancel-after time of the token passed to StopAsync.
        /// </summary>
        private static readonly TimeSpan WiresockDisconnectTimeout = TimeSpan.FromSeconds(12);
        private static readonly TimeSpan WiresockNetworkLockResetTimeout = TimeSpan.FromSeconds(4);
        /// <summary>
        /// A config fetch within this window after MarkWiresockInstalledOrRepaired first waits for
        /// post-install network readiness.
        /// </summary>
        private static readonly TimeSpan RecentWiresockInstallWindow = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Negative sentinels cannot clash with real installer exit codes; both fail
        /// IsSuccessfulWiresockInstall unless the registry already shows the SDK as installed.
        /// </summary>
        private const int ProcessStartFailedExitCode = -1;
        private const int ProcessTimedOutExitCode = -2;
        /// <summary>
        /// Windows Installer fatal-error code; it is the only code that triggers the one-time clean
        /// recovery install in EnsureWiresockAvailableAsync.
        /// </summary>
        private const int InstallerFatalErrorExitCode = 1603;
        /// <summary>
        /// Windows Installer success code meaning a restart is needed; treated as success by
        /// installs and uninstalls alike, and the code never restarts the machine.
        /// </summary>
        private const int InstallerRestartRequiredExitCode = 3010;
        /// <summary>
        /// 180000 ms is three minutes per installer or uninstaller process, after which
        /// RunElevatedProcessAndWaitAsync kills it and returns ProcessTimedOutExitCode.
        /// </summary>
        private const int WiresockInstallerTimeoutMs = 180000;
        /// <summary>
        /// Cap on a single TCP connect in CanOpenTcpConnectionAsync, inside the wider 3500 ms
        /// budget that CanReachAppServerAsync sets for DNS plus connect.
        /// </summary>
        private const int NetworkReadyTcpTimeoutMs = 2000;
        /// <summary>
        /// Total fetch attempts, not retries: with 3, only attempts 2 and 3 are preceded by a
        /// network-recovery wait.
        /// </summary>
        private const int ConfigFetchRetryAttempts = 3;
        /// <summary>
        /// Total start attempts; with 2, the session is stopped and reset exactly once, between the
        /// first and second attempt.
        /// </summary>
        private const int WiresockStartRetryAttempts = 2;
        /// <summary>
        /// Count of one makes install, recovery and every repair stage mutually exclusive;
        /// SemaphoreSlim is not reentrant, so code running under it must not call
        /// EnsureWiresockAvailableAsync or TryAutoRepairWiresockAsync again.
        /// </summary>
        private static readonly SemaphoreSlim WiresockInstallLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// DateTime.MinValue means no install or repair has happened in this process;
        /// WasWiresockRecentlyInstalledOrRepaired checks for it explicitly.
        /// </summary>
        private static DateTime lastWiresockInstallOrRepairUtc = DateTime.MinValue;

        /// <summary>
        /// Every write also goes to ConnectionSession.SetTransportRunning, so the UI-facing session
        /// state follows this flag even when disconnect paths reset it.
        /// </summary>
        public static bool IsWiresockRunning
        {
            get => _isWiresockRunning;
            set
            {
                _isWiresockRunning = value;
                ConnectionSession.SetTransportRunning(value);
            }
        }

        /// <summary>
        /// Raised synchronously on whatever thread reports the status, often a thread-pool thread
        /// after ConfigureAwait(false); subscribers that touch UI must marshal to the dispatcher
        /// themselves.
        /// </summary>
        public static event Action<string> ConnectionStatusChanged;

        /// <summary>
        /// Values 1 to 3 match the "stage n/3" log lines; GetWiresockRepairStages yields them in
        /// ascending order, from the lightest reset to a full reinstall.
        /// </summary>
        private enum WiresockRepairStage
        {
            ResetSession = 1,
            RestartServices = 2,
            Reinstall = 3
        }

        /// <summary>
        /// Blank text is dropped, and any exception thrown by a subscriber is logged and swallowed,
        /// so status reporting can never abort a connection, install or repair step.
        /// </summary>
        private static void ReportConnectionStatus(string statusText)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(statusText))
                {
                    ConnectionStatusChanged?.Invoke(statusText);
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to report connection status", ex);
            }
        }

        /// <summary>
        /// Runs availability check, config fetch, start with retries, then the repair stages in
        /// order, refetching a fresh config after each successful stage. Returns true only when a
        /// start succeeded; every failure or cancellation path ends with IsWiresockRunning false,
        /// and the cancel and exception paths also disconnect the session and reset the network
        /// lock.
        /// </summary>
        public static async Task<bool> ConnectWiresockAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Installer or DLL problems already show their own popup inside
                // EnsureWiresockAvailableAsync, so this path only clears the running flag and
                // returns.
                if (!await EnsureWiresockAvailableAsync(cancellationToken))
                {
                    IsWiresockRunning = false;
                    return false;
                }

                ReportConnectionStatus("دریافت کانفیگ");

                // The post-install variant first waits for network readiness when an install or
                // repair happened in the last two minutes, then runs the normal three-attempt
                // fetch.
                var tunnelConfig = await GetWiresockConfigWithPostInstallRetryAsync(cancellationToken)
                    .ConfigureAwait(false);

                // The fetch helper can return its last invalid config after all attempts, so
                // validity is checked again here before anything is started.
                if (tunnelConfig == null || !tunnelConfig.IsValid())
                {
                    App.LogWarning("Configuration not found or missing required values");
                    IsWiresockRunning = false;
                    return false;
                }

                // Do not show "connected" UI until the SDK has actually started and stack verification passed.
                IsWiresockRunning = false;

                ReportConnectionStatus("آماده‌سازی اتصال");

                // The start helper clears the config's sensitive references in its finally block,
                // so this config object must not be reused after the call; that is why a new one
                // is fetched after each repair stage.
                var started = await StartWiresockWithTemporaryNetworkRetryAsync(tunnelConfig, cancellationToken)
                    .ConfigureAwait(false);

                if (!started)
                {
                    App.LogError("WireSock SDK failed to start through wgbooster.dll", null);

                    // A stage that reports false is skipped without a start attempt and the next
                    // stage runs; the loop stops at the first stage after which a fresh config
                    // starts successfully.
                    foreach (var repairStage in GetWiresockRepairStages())
                    {
                        // Throws into the OperationCanceledException handler below, which
                        // disconnects; TryAutoRepairWiresockAsync itself maps cancellation to
                        // false, so this check is what actually ends the loop on cancel.
                        cancellationToken.ThrowIfCancellationRequested();

                        if (await TryAutoRepairWiresockAsync(repairStage, cancellationToken)
                            .ConfigureAwait(false))
                        {
                            ReportConnectionStatus("تلاش مجدد اتصال");

                            // Uses the plain retry variant because the stages that change
                            // installation or services already waited for network readiness
                            // themselves.
                            tunnelConfig = await GetWiresockConfigWithTemporaryNetworkRetryAsync(cancellationToken)
                                .ConfigureAwait(false);

                            if (tunnelConfig != null && tunnelConfig.IsValid())
                            {
                                started = await StartWiresockWithTemporaryNetworkRetryAsync(tunnelConfig, cancellationToken)
                                    .ConfigureAwait(false);

                                if (started)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                if (!started)
                {
                    App.LogError("WireSock SDK failed to start after auto repair", null);
                    // Releases any half-started session and resets the network lock before the
                    // popup, leaving the system without a partial tunnel.
                    await DisconnectWiresockSdkAsync().ConfigureAwait(false);

                    // The popup is shown non-modally, so this method returns false right away
                    // instead of waiting for the user to close it.
                    ShowDorviRiaPopup(
                        "اتصال برقرار نشد",
                        "یک سرور دیگر انتخاب کنید یا فایل log.txt را برای پشتیبانی ارسال کنید.",
                        okText: "متوجه شدم");

                    IsWiresockRunning = false;
                    return false;
                }

                // The only place that sets the flag true, and only after StartAsync has reported
                // success.
                IsWiresockRunning = true;
                ReportConnectionStatus("نهایی‌سازی اتصال");
                return true;
            }
            catch (OperationCanceledException)
            {
                App.LogWarning("Connection attempt cancelled");
                // A cancelled attempt still tears down the session; DisconnectWiresockSdkAsync
                // never throws, so the false return is always reached.
                await DisconnectWiresockSdkAsync();
                return false;
            }
            catch (Exception ex)
            {
                App.LogErrorToFile(ex);
                await DisconnectWiresockSdkAsync();
                return false;
            }
        }

        /// <summary>
        /// Under the install lock, succeeds at once when both registry display names are present;
        /// otherwise runs the bundled installer silently, restarts services and waits for the
        /// network. A 1603 result gets one clean recovery install. Returns false on cancellation or
        /// any other failure, showing a popup for missing files and failed installs but not for
        /// cancellation.
        /// </summary>
        public static async Task<bool> EnsureWiresockAvailableAsync(CancellationToken cancellationToken)
        {
            try
            {
                // If cancelled while waiting, WaitAsync throws before the inner try, so the
                // finally never releases a semaphore that was not acquired.
                await WiresockInstallLock.WaitAsync(cancellationToken);

                try
                {
                    string wgBoosterDllPath = WireSockSdkPaths.WgBoosterDllPath;
                    // The DLL is checked before the registry because a missing bundled DLL cannot
                    // be restored by the installer; the user is told to reinstall the app instead.
                    if (!File.Exists(wgBoosterDllPath))
                    {
                        App.LogWarning("WireSock SDK DLL not found: " + wgBoosterDllPath);
                        Protocol.ShowDorviRiaPopup(
                            "فایل اتصال پیدا نشد",
                            "برنامه را دوباره نصب کنید.",
                            okText: "متوجه شدم");
                        return false;
                    }

                    // Both the SDK and runtime entries must exist; if only one is registered, the
                    // installer runs again.
                    if (Protocol.IsWiresockSdkInstalled())
                    {
                        return true;
                    }

                    string installerPath = WireSockSdkPaths.InstallerPath;
                    if (!File.Exists(installerPath))
                    {
                        App.LogWarning("WireSock SDK installer not found: " + installerPath);
                        Protocol.ShowDorviRiaPopup(
                            "فایل آماده‌سازی پیدا نشد",
                            "برنامه را دوباره نصب کنید.",
                            okText: "متوجه شدم");
                        return false;
                    }

                    Protocol.ReportConnectionStatus("آماده‌سازی سرویس");

                    // The result is a real installer exit code, or -1 if the process could not
                    // start and -2 if it was killed after three minutes.
                    int exitCode = await RunWiresockInstallerAsync(installerPath, cancellationToken);

                    if (IsSuccessfulWiresockInstall(exitCode))
                    {
                        // Recording the time makes the following config fetch in
                        // ConnectWiresockAsync run the post-install network wait again within the
                        // next two minutes.
                        MarkWiresockInstalledOrRepaired();

                        await RestartWiresockServicesAsync(cancellationToken)
                            .ConfigureAwait(false);

                        await WaitForNetworkReadyAfterWiresockInstallAsync(cancellationToken)
                            .ConfigureAwait(false);

                        ReportConnectionStatus("اتصال");
                        return true;
                    }

                    // Short-circuit evaluation means recovery is tried only for 1603; any other
                    // failed code goes straight to the error log and popup.
                    if (exitCode == InstallerFatalErrorExitCode &&
                        await TryRecoverFailedInitialWiresockInstallAsync(installerPath, cancellationToken)
                            .ConfigureAwait(false))
                    {
                        return true;
                    }

                    App.LogError($"WireSock SDK installer failed with exit code {exitCode}", null);

                    Protocol.ShowDorviRiaPopup(
                        "آماده‌سازی انجام نشد",
                        "فایل log.txt را برای پشتیبانی ارسال کنید.",
                        okText: "متوجه شدم");

                    return false;
                }
                finally
                {
                    // Released on every path out of the inner try, including the recovery install,
                    // which runs while the lock is still held.
                    WiresockInstallLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is quiet: no log line and no popup, unlike other failures.
                return false;
            }
            catch (Exception ex)
            {
                App.LogError("WireSock SDK installer check failed: " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Success is exit 0, exit 3010, or any code at all when both display names are registered
        /// afterwards. For example, a 1603 or -2 result still counts as success if the registry now
        /// lists both products, so recovery is skipped in that case.
        /// </summary>
        private static bool IsSuccessfulWiresockInstall(int exitCode)
        {
            // 0    = Success without restart requirement
            // 3010 = Success, Windows requested a restart
            return exitCode == 0 ||
                   exitCode == InstallerRestartRequiredExitCode ||
                   IsWiresockSdkInstalled();
        }

        /// <summary>
        /// Runs while EnsureWiresockAvailableAsync holds the install lock: stops matching services,
        /// uninstalls any registered products, pauses one second, reruns the installer once, and on
        /// success repeats the normal post-install steps. A second failure returns false without
        /// another attempt.
        /// </summary>
        private static async Task<bool> TryRecoverFailedInitialWiresockInstallAsync(
            string installerPath,
            CancellationToken cancellationToken)
        {
            App.LogWarning("WireSock installer returned 1603; attempting one clean recovery install");
            ReportConnectionStatus("ترمیم سرویس");

            await StopWiresockServicesAsync(cancellationToken).ConfigureAwait(false);

            // The uninstall helper logs an error when nothing is registered, so this pre-check
            // logs at info level instead for a clean machine; the registry is then scanned a
            // second time inside the helper.
            if (GetInstalledWiresockProducts().Count > 0)
            {
                await UninstallExistingWiresockProductsAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                App.LogInfo("No registered WireSock products found before recovery install");
            }

            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);

            int exitCode = await RunWiresockInstallerAsync(installerPath, cancellationToken)
                .ConfigureAwait(false);

            // Same success rule as the first install, so a registry that shows both products also
            // counts as a recovered install.
            if (!IsSuccessfulWiresockInstall(exitCode))
            {
                App.LogError($"WireSock SDK recovery install failed with exit code {exitCode}", null);
                return false;
            }

            MarkWiresockInstalledOrRepaired();
            await RestartWiresockServicesAsync(cancellationToken).ConfigureAwait(false);
            await WaitForNetworkReadyAfterWiresockInstallAsync(cancellationToken).ConfigureAwait(false);
            ReportConnectionStatus("اتصال");
            App.LogInfo("WireSock SDK recovery install completed successfully");

            return true;
        }

        /// <summary>
        /// A lazy iterator, so ConnectWiresockAsync checks cancellation before each stage is
        /// produced and run.
        /// </summary>
        private static IEnumerable<WiresockRepairStage> GetWiresockRepairStages()
        {
            yield return WiresockRepairStage.ResetSession;
            yield return WiresockRepairStage.RestartServices;
            yield return WiresockRepairStage.Reinstall;
        }

        /// <summary>
        /// Takes the install lock for the duration of one stage and maps every outcome, including
        /// cancellation and exceptions, to a bool so the caller just moves on to the next stage.
        /// </summary>
        private static async Task<bool> TryAutoRepairWiresockAsync(
            WiresockRepairStage repairStage,
            CancellationToken cancellationToken)
        {
            try
            {
                // The install/repair lock also protects against a user clicking Connect/Reconnect
                // while a background repair attempt is in progress.
                await WiresockInstallLock.WaitAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    // Stages 2 and 3 report their own failures; stage 1 returns true whenever it
                    // is not cancelled.
                    switch (repairStage)
                    {
                        case WiresockRepairStage.ResetSession:
                            return await ResetWiresockSessionForRepairAsync(cancellationToken)
                                .ConfigureAwait(false);

                        case WiresockRepairStage.RestartServices:
                            return await RestartWiresockServicesForRepairAsync(cancellationToken)
                                .ConfigureAwait(false);

                        case WiresockRepairStage.Reinstall:
                            return await ReinstallWiresockForRepairAsync(cancellationToken)
                                .ConfigureAwait(false);

                        // Unreachable with the current enum values, but an unknown stage counts as
                        // failed instead of throwing.
                        default:
                            return false;
                    }
                }
                finally
                {
                    WiresockInstallLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                App.LogError($"WireSock repair stage '{repairStage}' failed: {ex.Message}", null);
                return false;
            }
        }

        /// <summary>
        /// Stage 1 tears down the session and resets the network lock without touching services or
        /// installation, then pauses 700 ms so the start retry does not begin at once.
        /// </summary>
        private static async Task<bool> ResetWiresockSessionForRepairAsync(CancellationToken cancellationToken)
        {
            ReportConnectionStatus("آزادسازی اتصال");
            App.LogInfo("WireSock repair stage 1/3: reset active session and network lock");

            await DisconnectWiresockSdkAsync().ConfigureAwait(false);

            try
            {
                // A failed reset is logged and ignored so the stage still reports success and a
                // fresh start is tried.
                WiresockSdkSession.TryResetNetworkLock();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to reset WireSock network lock during staged repair", ex);
            }

            // Cancellation here throws, and TryAutoRepairWiresockAsync turns that into false.
            await Task.Delay(700, cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Stage 2 clears the session and network lock, then stops and starts every matching
        /// service. It returns false only when no service matched or the restart threw, because
        /// failures of single services are swallowed inside the stop and start helpers.
        /// </summary>
        private static async Task<bool> RestartWiresockServicesForRepairAsync(CancellationToken cancellationToken)
        {
            ReportConnectionStatus("راه‌اندازی سرویس");
            App.LogInfo("WireSock repair stage 2/3: restart WireSock services");

            await DisconnectWiresockSdkAsync().ConfigureAwait(false);

            try
            {
                WiresockSdkSession.TryResetNetworkLock();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to reset WireSock network lock before service restart", ex);
            }

            bool restarted = await RestartWiresockServicesAsync(cancellationToken).ConfigureAwait(false);

            if (!restarted)
            {
                App.LogWarning("WireSock repair stage 2/3 did not restart any service successfully");
                return false;
            }

            // This wait never fails on its own, so the stage reports success even if the network
            // did not become ready within the timeout.
            await WaitForNetworkReadyAfterWiresockInstallAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Stage 3 is the only stage that needs the bundled installer, and it fails early without
        /// it. It stops services and uninstalls every registered product before reinstalling;
        /// uninstall failures are only logged, so the installer's result decides the stage.
        /// </summary>
        private static async Task<bool> ReinstallWiresockForRepairAsync(CancellationToken cancellationToken)
        {
            string installerPath = WireSockSdkPaths.InstallerPath;
            if (!File.Exists(installerPath))
            {
                App.LogWarning("WireSock SDK auto repair installer not found: " + installerPath);
                return false;
            }

            ReportConnectionStatus("نصب سرویس");
            App.LogInfo("WireSock repair stage 3/3: reinstall WireSock SDK");

            await DisconnectWiresockSdkAsync().ConfigureAwait(false);

            try
            {
                WiresockSdkSession.TryResetNetworkLock();
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to reset WireSock network lock before reinstall", ex);
            }

            // Services are stopped before the uninstall so running processes do not hold files the
            // uninstaller must remove.
            await StopWiresockServicesAsync(cancellationToken).ConfigureAwait(false);
            await UninstallExistingWiresockProductsAsync(cancellationToken).ConfigureAwait(false);

            int exitCode = await RunWiresockInstallerAsync(installerPath, cancellationToken)
                .ConfigureAwait(false);

            if (!IsSuccessfulWiresockInstall(exitCode))
            {
                App.LogError($"WireSock SDK reinstall repair failed with exit code {exitCode}", null);
                return false;
            }

            // After a successful reinstall, a failed or empty service restart is only logged; the
            // stage still continues to the network wait and reports success.
            if (!await RestartWiresockServicesAsync(cancellationToken).ConfigureAwait(false))
            {
                App.LogWarning("WireSock SDK was reinstalled but no WireSock service restart was confirmed");
            }

            // Marked after the restart here, unlike the first install, but still before the config
            // refetch in ConnectWiresockAsync, so that fetch also sees a recent repair.
            MarkWiresockInstalledOrRepaired();
            await WaitForNetworkReadyAfterWiresockInstallAsync(cancellationToken).ConfigureAwait(false);
            ReportConnectionStatus("تعمیر انجام شد");

            return true;
        }

        /// <summary>
        /// Adds a post-install network wait in front of the normal fetch loop, but only inside the
        /// two-minute window after an install or repair recorded in this process.
        /// </summary>
        private static async Task<WireSockTunnelConfig> GetWiresockConfigWithPostInstallRetryAsync(
            CancellationToken cancellationToken)
        {
            if (WasWiresockRecentlyInstalledOrRepaired())
            {
                // Repair/install can change the adapter name and temporarily make NetworkInterface unreliable,
                // while temporary internet filtering can make config download fail. Wait for both before
                // branching into the normal temporary-network retry loop.
                await WaitForNetworkReadyAfterWiresockInstallAsync(cancellationToken).ConfigureAwait(false);
            }

            return await GetWiresockConfigWithTemporaryNetworkRetryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Tries up to three times; attempts 2 and 3 are preceded by a network-recovery wait of up
        /// to 30 seconds plus a 1.5 second pause. Returns the first valid config, or else the last
        /// result, which may be null or invalid, so callers must check it again.
        /// </summary>
        private static async Task<WireSockTunnelConfig> GetWiresockConfigWithTemporaryNetworkRetryAsync(
            CancellationToken cancellationToken)
        {
            WireSockTunnelConfig tunnelConfig = null;

            for (int attempt = 1; attempt <= ConfigFetchRetryAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (attempt > 1)
                {
                    ReportConnectionStatus("دریافت کانفیگ");
                    // The recovery wait's result is ignored: the attempt runs even if the network
                    // did not recover within 30 seconds.
                    await WaitForTemporaryNetworkRecoveryAsync(cancellationToken).ConfigureAwait(false);
                    await Task.Delay(TemporaryNetworkRetryDelay, cancellationToken).ConfigureAwait(false);
                }

                tunnelConfig = await GetConfig.GetWiresockConfigAsync(cancellationToken).ConfigureAwait(false);

                if (tunnelConfig != null && tunnelConfig.IsValid())
                {
                    return tunnelConfig;
                }

                string message = $"Connection config fetch returned empty or invalid values on attempt {attempt}/{ConfigFetchRetryAttempts}";

                // Only the final failed attempt is logged as an error; earlier ones are warnings
                // since a retry follows.
                if (attempt < ConfigFetchRetryAttempts)
                {
                    App.LogWarning(message);
                }
                else
                {
                    App.LogError(message, null);
                }
            }

            return tunnelConfig;
        }

        /// <summary>
        /// Makes up to two StartAsync attempts; between them the session is stopped, the network
        /// lock reset, and the network given up to 30 seconds to recover. The config's sensitive
        /// references are cleared on every exit, success or not, so each call consumes its config.
        /// </summary>
        private static async Task<bool> StartWiresockWithTemporaryNetworkRetryAsync(
            WireSockTunnelConfig tunnelConfig,
            CancellationToken cancellationToken)
        {
            // Checked outside the try so the finally block never dereferences a null config.
            if (tunnelConfig == null || !tunnelConfig.IsValid())
            {
                return false;
            }

            try
            {
                for (int attempt = 1; attempt <= WiresockStartRetryAttempts; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (await WiresockSdkSession.StartAsync(tunnelConfig, cancellationToken).ConfigureAwait(false))
                    {
                        return true;
                    }

                    App.LogError($"WireSock SDK start attempt {attempt}/{WiresockStartRetryAttempts} failed", null);

                    // No cleanup after the last failed attempt; the repair stages or
                    // DisconnectWiresockSdkAsync in the caller handle teardown.
                    if (attempt < WiresockStartRetryAttempts)
                    {
                        try
                        {
                            // Any failure, including cancellation of StopAsync, is logged and
                            // swallowed here; cancellation is noticed again at the next delay or
                            // loop check.
                            await WiresockSdkSession.StopAsync(cancellationToken).ConfigureAwait(false);
                            WiresockSdkSession.TryResetNetworkLock();
                        }
                        catch (Exception ex)
                        {
                            App.LogIgnoredException("Failed to reset WireSock session before retry", ex);
                        }

                        ReportConnectionStatus("پایداری اتصال");
                        await WaitForTemporaryNetworkRecoveryAsync(cancellationToken).ConfigureAwait(false);
                        await Task.Delay(TemporaryNetworkRetryDelay, cancellationToken).ConfigureAwait(false);
                    }
                }

                return false;
            }
            finally
            {
                // Runs after StartAsync has returned, so whatever the session keeps must not
                // depend on these references.
                tunnelConfig.ClearSensitiveReferences();
            }
        }

        private static void MarkWiresockInstalledOrRepaired()
        {
            lastWiresockInstallOrRepairUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// The MinValue check keeps the never-installed state from ever counting as recent.
        /// Example: marked 90 seconds ago gives true; marked 150 seconds ago gives false because
        /// the window is two minutes.
        /// </summary>
        private static bool WasWiresockRecentlyInstalledOrRepaired()
        {
            return lastWiresockInstallOrRepairUtc != DateTime.MinValue &&
                   (DateTime.UtcNow - lastWiresockInstallOrRepairUtc) <= RecentWiresockInstallWindow;
        }

        /// <summary>
        /// Polls every 1.5 seconds for up to 30 seconds until the OS reports a network and a TCP
        /// probe to the app server succeeds. Returns false on timeout or unexpected error; callers
        /// in this class ignore the result and continue. Cancellation is rethrown.
        /// </summary>
        private static async Task<bool> WaitForTemporaryNetworkRecoveryAsync(CancellationToken cancellationToken)
        {
            try
            {
                var deadlineUtc = DateTime.UtcNow.Add(TemporaryNetworkRecoveryTimeout);

                while (DateTime.UtcNow < deadlineUtc)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The cheap OS check runs first so the DNS lookup and TCP probe are skipped
                    // while no adapter is up.
                    bool networkAvailable = NetworkInterface.GetIsNetworkAvailable();
                    if (networkAvailable)
                    {
                        networkAvailable = await CanReachAppServerAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }

                    if (networkAvailable)
                    {
                        App.LogInfo("Temporary network interruption recovered");
                        return true;
                    }

                    await Task.Delay(TemporaryNetworkRetryDelay, cancellationToken).ConfigureAwait(false);
                }

                App.LogWarning("Temporary network interruption did not recover before timeout");
                return false;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so a user cancel stops the retry loops instead of being treated as an
                // unrecovered network.
                throw;
            }
            catch (Exception ex)
            {
                App.LogError("Temporary network recovery wait failed: " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Waits 3 seconds, then polls every 1.5 seconds for up to 45 seconds for the OS network
        /// flag plus a TCP probe. It never reports failure: a timeout or unexpected error is only
        /// logged and the caller continues, while cancellation is rethrown.
        /// </summary>
        private static async Task WaitForNetworkReadyAfterWiresockInstallAsync(CancellationToken cancellationToken)
        {
            try
            {
                ReportConnectionStatus("پایداری اتصال");

                // Give the WireSock service/driver a short moment to finish creating the adapter.
                await Task.Delay(WiresockPostInstallInitialDelay, cancellationToken)
                    .ConfigureAwait(false);

                // The deadline is taken after the initial delay, so the 45 seconds of polling come
                // on top of those 3 seconds.
                var deadlineUtc = DateTime.UtcNow.Add(WiresockPostInstallNetworkTimeout);

                while (DateTime.UtcNow < deadlineUtc)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Windows may return false when the WireSock virtual adapter is temporarily missing or
                    // filtering. In that case we wait before declaring success so the general config request
                    // does not fail with "Network is unreachable" immediately.
                    bool networkAvailable = NetworkInterface.GetIsNetworkAvailable();

                    if (networkAvailable)
                    {
                        // GetIsNetworkAvailable can also return true while name resolution is still blocked by
                        // temporary filtering/service state. Require an actual TCP reachability probe before
                        // returning success.
                        networkAvailable = await CanReachAppServerAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }

                    if (networkAvailable)
                    {
                        App.LogInfo("Network became ready after WireSock install/repair");
                        return;
                    }

                    // Same 1500 ms as TemporaryNetworkRetryDelay, written as a literal here.
                    await Task.Delay(1500, cancellationToken).ConfigureAwait(false);
                }

                App.LogWarning("Network did not become ready after WireSock install/repair before timeout");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                App.LogError("Network readiness wait after WireSock install failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Parses the app server host and port from Config.NodeBaseUrl, resolves an address through
        /// AppDnsFallback, and tries a TCP connect to it, using the plain host name if resolution
        /// gives nothing. Any failure or timeout, including caller cancellation, returns false; the
        /// callers' own loops then notice the cancellation.
        /// </summary>
        private static async Task<bool> CanReachAppServerAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!TryGetAppServerEndpoint(out string endpointHost, out int endpointPort))
                {
                    return false;
                }

                // Linked so both the caller's token and the 3500 ms budget cancel DNS and connect;
                // exceeding the budget surfaces as OperationCanceledException and is mapped to
                // false.
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutCts.CancelAfter(3500);

                    var resolvedAddress = await AppDnsFallback
                        .ResolveAddressForAppAsync(Config.NodeBaseUrl, timeoutCts.Token)
                        .ConfigureAwait(false);

                    // Connecting by a resolved address lets the probe work when system name
                    // resolution is blocked; a blank result falls back to the host name from the
                    // URL.
                    string connectionHost = string.IsNullOrWhiteSpace(resolvedAddress)
                        ? endpointHost
                        : resolvedAddress;

                    return await CanOpenTcpConnectionAsync(
                            connectionHost,
                            endpointPort,
                            timeoutCts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to verify app network recovery", ex);
                return false;
            }
        }

        /// <summary>
        /// Host comes from the absolute URL; the port is the explicit one, or 80 for a default-port
        /// http URL and 443 otherwise. Examples: a URL ending ":8443/path" gives 8443; a plain http
        /// URL gives 80; a plain https URL gives 443.
        /// </summary>
        private static bool TryGetAppServerEndpoint(out string host, out int port)
        {
            host = null;
            port = 443;

            try
            {
                if (!Uri.TryCreate(Config.NodeBaseUrl, UriKind.Absolute, out var uri) ||
                    string.IsNullOrWhiteSpace(uri.Host))
                {
                    return false;
                }

                host = uri.Host;
                port = uri.IsDefaultPort
                    ? (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ? 80 : 443)
                    : uri.Port;

                return true;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to parse app server endpoint", ex);
                return false;
            }
        }

        /// <summary>
        /// Races ConnectAsync against a 2 second delay that also ends on cancellation; if the delay
        /// finishes first, for either reason, the result is false and disposing the client ends the
        /// pending attempt.
        /// </summary>
        private static async Task<bool> CanOpenTcpConnectionAsync(string host, int port, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                return false;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    Task connectTask = client.ConnectAsync(host, port);
                    Task timeoutTask = Task.Delay(NetworkReadyTcpTimeoutMs, cancellationToken);

                    Task completed = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    if (!ReferenceEquals(completed, connectTask))
                    {
                        return false;
                    }

                    // Awaiting the finished connect surfaces its exception, which the catch logs
                    // and turns into false.
                    await connectTask.ConfigureAwait(false);
                    return client.Connected;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException($"Failed to open TCP connection to {host}:{port}", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs the stops on the thread pool; each matching service controller is disposed right
        /// after its stop attempt. Failures of single services are swallowed by
        /// StopServiceSafelyAsync, so only cancellation escapes.
        /// </summary>
        private static Task StopWiresockServicesAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var service in GetWiresockServices())
                {
                    using (service)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await StopServiceSafelyAsync(service, cancellationToken).ConfigureAwait(false);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Stops then starts each matching service in turn, then pauses 1.5 seconds. Returns false
        /// only when no service matched or something other than cancellation threw; failures of
        /// single services do not change the result. Cancellation is rethrown.
        /// </summary>
        private static async Task<bool> RestartWiresockServicesAsync(CancellationToken cancellationToken)
        {
            try
            {
                ReportConnectionStatus("راه‌اندازی سرویس");

                bool restarted = await Task.Run(async () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The caller owns every controller in this list and disposes each one inside
                    // the loop.
                    var services = GetWiresockServices();
                    if (services.Count == 0)
                    {
                        return false;
                    }

                    foreach (var service in services)
                    {
                        using (service)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            await StopServiceSafelyAsync(service, cancellationToken).ConfigureAwait(false);
                            await StartServiceSafelyAsync(service, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    return true;
                }, cancellationToken).ConfigureAwait(false);

                if (!restarted)
                {
                    return false;
                }

                await Task.Delay(1500, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                App.LogError("WireSock service restart failed: " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Enumerates all services, keeps those that match and disposes the rest at once. If
        /// enumeration throws partway, the matches found so far are still returned. The caller must
        /// dispose each returned controller.
        /// </summary>
        private static List<ServiceController> GetWiresockServices()
        {
            var services = new List<ServiceController>();

            try
            {
                foreach (var service in ServiceController.GetServices())
                {
                    if (IsWiresockService(service))
                    {
                        services.Add(service);
                        App.LogInfo($"WireSock service detected: name={service.ServiceName}, displayName={service.DisplayName}, status={service.Status}");
                    }
                    else
                    {
                        // ServiceController is disposable. Dispose unmatched services immediately.
                        service.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogError("Failed to enumerate WireSock services: " + ex.Message, null);
            }

            if (services.Count == 0)
            {
                App.LogWarning("No WireSock services found while managing service state");
            }

            return services;
        }

        /// <summary>
        /// A service matches when its name or display name contains the product token, or its
        /// service name contains "wgbooster"; the display name is not checked for the second token.
        /// </summary>
        private static bool IsWiresockService(ServiceController service)
        {
            if (service == null)
            {
                return false;
            }

            return ContainsIgnoreCase(service.ServiceName, WiresockProductNameToken) ||
                   ContainsIgnoreCase(service.DisplayName, WiresockProductNameToken) ||
                   ContainsIgnoreCase(service.ServiceName, "wgbooster");
        }

        /// <summary>
        /// Blank value or token never matches; comparison is ordinal and ignores case.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string token)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   !string.IsNullOrWhiteSpace(token) &&
                   value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Refreshes status first; an already stopped service is left alone and a stopping one is
        /// only waited on. Otherwise dependent services are stopped first, recursively, then the
        /// service is stopped and given 30 seconds. Every failure except cancellation is logged and
        /// swallowed.
        /// </summary>
        private static async Task StopServiceSafelyAsync(ServiceController service, CancellationToken cancellationToken)
        {
            try
            {
                service.Refresh();

                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }

                if (service.Status == ServiceControllerStatus.StopPending)
                {
                    await WaitForServiceStatusAsync(service, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30), cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }

                // DependentServices returns new controllers, each disposed after its own recursive
                // stop.
                foreach (var dependentService in service.DependentServices)
                {
                    using (dependentService)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await StopServiceSafelyAsync(dependentService, cancellationToken).ConfigureAwait(false);
                    }
                }

                App.LogInfo("Stopping WireSock service: " + service.ServiceName);
                service.Stop();
                await WaitForServiceStatusAsync(service, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                App.LogIgnoredException("WireSock service stop skipped for '" + service.ServiceName + "'", ex);
            }
            catch (System.TimeoutException ex)
            {
                App.LogWarning("Timed out stopping WireSock service '" + service.ServiceName + "': " + ex.Message);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                App.LogError("Failed to stop WireSock service '" + service.ServiceName + "': " + ex.Message, null);
            }
        }

        /// <summary>
        /// Mirrors StopServiceSafelyAsync, but dependent services are not started here; only the
        /// service itself is started and given 30 seconds to reach Running.
        /// </summary>
        private static async Task StartServiceSafelyAsync(ServiceController service, CancellationToken cancellationToken)
        {
            try
            {
                service.Refresh();

                if (service.Status == ServiceControllerStatus.Running)
                {
                    return;
                }

                if (service.Status == ServiceControllerStatus.StartPending)
                {
                    await WaitForServiceStatusAsync(service, ServiceControllerStatus.Running, TimeSpan.FromSeconds(30), cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }

                App.LogInfo("Starting WireSock service: " + service.ServiceName);
                service.Start();
                await WaitForServiceStatusAsync(service, ServiceControllerStatus.Running, TimeSpan.FromSeconds(30), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                App.LogIgnoredException("WireSock service start skipped for '" + service.ServiceName + "'", ex);
            }
            catch (System.TimeoutException ex)
            {
                App.LogWarning("Timed out starting WireSock service '" + service.ServiceName + "': " + ex.Message);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                App.LogError("Failed to start WireSock service '" + service.ServiceName + "': " + ex.Message, null);
            }
        }

        /// <summary>
        /// Polls every 250 ms. Status is checked before the elapsed time, so reaching the wanted
        /// status at the deadline still counts. The exception is written as System.TimeoutException
        /// because System.ServiceProcess also defines a TimeoutException, and the callers catch the
        /// System one.
        /// </summary>
        private static async Task WaitForServiceStatusAsync(
            ServiceController service,
            ServiceControllerStatus desiredStatus,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                service.Refresh();
                if (service.Status == desiredStatus)
                {
                    return;
                }

                if (stopwatch.Elapsed >= timeout)
                {
                    throw new System.TimeoutException(
                        $"Service '{service.ServiceName}' did not reach status '{desiredStatus}' within {timeout.TotalSeconds:0} seconds.");
                }

                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uninstalls each registered product in turn and keeps going on failure. Exit codes 0,
        /// 3010 and 1605 count as fine; other codes and exceptions are only logged, and nothing is
        /// returned, so callers cannot tell whether the uninstall worked.
        /// </summary>
        private static async Task UninstallExistingWiresockProductsAsync(CancellationToken cancellationToken)
        {
            var products = GetInstalledWiresockProducts();

            if (products.Count == 0)
            {
                App.LogError("No installed WireSock products were found for auto repair", null);
                return;
            }

            foreach (var product in products)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    ReportConnectionStatus("حذف نسخه قبلی");

                    App.LogInfo(
                        "WireSock product found for repair: " +
                        "name=" + product.DisplayName + ", " +
                        "version=" + product.DisplayVersion + ", " +
                        "publisher=" + product.Publisher + ", " +
                        "productCode=" + product.ProductCode + ", " +
                        "registry=" + product.RegistryLocation);

                    // May be -1 or -2 from the process runner; those fall to the default branch
                    // and are logged like any other error code.
                    int exitCode = await RunWiresockUninstallAsync(product, cancellationToken).ConfigureAwait(false);

                    switch (exitCode)
                    {
                        case 0:
                            break;

                        case InstallerRestartRequiredExitCode:
                            break;

                        case 1605:
                            // ERROR_UNKNOWN_PRODUCT: the product entry is already gone.
                            break;

                        default:
                            App.LogError($"WireSock uninstall returned exit code {exitCode} for {product.DisplayName}", null);
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    App.LogError("WireSock uninstall failed for " + product.DisplayName + ": " + ex.Message, null);
                }
            }
        }

        private static Task<int> RunWiresockUninstallAsync(InstalledWiresockProduct product, CancellationToken cancellationToken)
        {
            if (product == null)
            {
                return Task.FromResult(ProcessStartFailedExitCode);
            }

            if (!string.IsNullOrWhiteSpace(product.ProductCode))
            {
                // Most WireSock installers are MSI-based. Uninstall by ProductCode when available.
                return RunElevatedProcessAndWaitAsync(
                    "msiexec.exe",
                    "/x " + product.ProductCode + " /quiet /norestart",
                    cancellationToken,
                    WiresockInstallerTimeoutMs);
            }

            // An entry with neither string gives a blank command, which TrySplitCommandLine
            // rejects, so the result is -1.
            string command = !string.IsNullOrWhiteSpace(product.QuietUninstallString)
                ? product.QuietUninstallString
                : product.UninstallString;

            if (!TrySplitCommandLine(command, out var fileName, out var arguments))
            {
                return Task.FromResult(ProcessStartFailedExitCode);
            }

            if (string.IsNullOrWhiteSpace(product.QuietUninstallString) &&
                !ArgumentsContainSilentSwitch(arguments))
            {
                // Last resort for non-MSI uninstallers. UninstallString alone can show UI and block forever.
                arguments = (arguments + " /quiet /norestart").Trim();
            }

            return RunElevatedProcessAndWaitAsync(fileName, arguments, cancellationToken, WiresockInstallerTimeoutMs);
        }

        /// <summary>
        /// One uninstall registry entry as read by GetInstalledWiresockProducts; RegistryLocation
        /// is kept only for logging and the fallback identity.
        /// </summary>
        private sealed class InstalledWiresockProduct
        {
            public string DisplayName { get; set; }
            public string DisplayVersion { get; set; }
            public string Publisher { get; set; }
            public string ProductCode { get; set; }
            public string UninstallString { get; set; }
            public string QuietUninstallString { get; set; }
            public string RegistryLocation { get; set; }
        }

        /// <summary>
        /// Reads uninstall entries from HKLM and HKCU in both the 64-bit and 32-bit views, keeping
        /// those whose display name contains the product token. Entries that share an identity are
        /// kept once, the first seen winning in order HKLM 64, HKLM 32, HKCU 64, HKCU 32. A failure
        /// in one hive and view combination only skips that combination.
        /// </summary>
        private static List<InstalledWiresockProduct> GetInstalledWiresockProducts()
        {
            var products = new List<InstalledWiresockProduct>();
            var seenProductIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            RegistryHive[] hives =
            {
                RegistryHive.LocalMachine,
                RegistryHive.CurrentUser
            };

            RegistryView[] views =
            {
                RegistryView.Registry64,
                RegistryView.Registry32
            };

            foreach (var hive in hives)
            {
                foreach (var view in views)
                {
                    try
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninstallKey = baseKey.OpenSubKey(UninstallRegistryPath))
                        {
                            if (uninstallKey == null)
                            {
                                continue;
                            }

                            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                            {
                                using (var productKey = uninstallKey.OpenSubKey(subKeyName))
                                {
                                    // OpenSubKey returns null when the subkey vanished or cannot
                                    // be opened; the null-conditional read then yields null and
                                    // the entry is skipped.
                                    var displayName = productKey?.GetValue("DisplayName") as string;
                                    if (!IsWiresockProduct(displayName))
                                    {
                                        continue;
                                    }

                                    var uninstallString = productKey.GetValue("UninstallString") as string;
                                    var quietUninstallString = productKey.GetValue("QuietUninstallString") as string;
                                    // A product code is only taken when the uninstall command runs
                                    // msiexec, so non-MSI entries never take the msiexec /x path.
                                    var productCode = GetProductCode(subKeyName, uninstallString);

                                    var registryLocation = $@"{hive}\{view}\{UninstallRegistryPath}\{subKeyName}";

                                    var product = new InstalledWiresockProduct
                                    {
                                        DisplayName = displayName,
                                        DisplayVersion = productKey.GetValue("DisplayVersion") as string,
                                        Publisher = productKey.GetValue("Publisher") as string,
                                        ProductCode = productCode,
                                        UninstallString = uninstallString,
                                        QuietUninstallString = quietUninstallString,
                                        RegistryLocation = registryLocation
                                    };

                                    string productIdentity = GetWiresockProductIdentity(product);
                                    // HashSet.Add returns false for an identity already seen,
                                    // ignoring case, so duplicates across views are skipped.
                                    if (!seenProductIdentities.Add(productIdentity))
                                    {
                                        continue;
                                    }

                                    products.Add(product);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.LogIgnoredException("Failed to read installed WireSock product registry entry", ex);
                    }
                }
            }

            return products;
        }

        private static bool IsWiresockProduct(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return false;
            }

            return displayName.IndexOf(WiresockProductNameToken, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Precedence is product code, quiet uninstall string, uninstall string, then a composite
        /// of display fields and registry location. Because the last form includes the location,
        /// entries with no code and no command are never merged.
        /// </summary>
        private static string GetWiresockProductIdentity(InstalledWiresockProduct product)
        {
            if (product == null)
            {
                return string.Empty;
            }

            // ProductCode is the safest stable identity for MSI uninstalls.
            if (!string.IsNullOrWhiteSpace(product.ProductCode))
            {
                return product.ProductCode;
            }

            // Some WireSock components may be registered under multiple registry views/hives.
            // If they point to the exact same uninstall command, repair it only once.
            if (!string.IsNullOrWhiteSpace(product.QuietUninstallString))
            {
                return product.QuietUninstallString;
            }

            if (!string.IsNullOrWhiteSpace(product.UninstallString))
            {
                return product.UninstallString;
            }

            // Null fields concatenate as empty text, so the result is never null.
            return product.DisplayName + "|" +
                   product.DisplayVersion + "|" +
                   product.Publisher + "|" +
                   product.RegistryLocation;
        }

        /// <summary>
        /// Returns null unless the uninstall command mentions msiexec. Braces are looked for in the
        /// command first, then in the subkey name. Example: "MsiExec.exe /X{1234}" gives "{1234}".
        /// </summary>
        private static string GetProductCode(string registrySubKeyName, string uninstallString)
        {
            if (!IsMsiUninstallCommand(uninstallString))
            {
                return null;
            }

            var productCode = ExtractProductCode(uninstallString);
            if (!string.IsNullOrWhiteSpace(productCode))
            {
                return productCode;
            }

            return ExtractProductCode(registrySubKeyName);
        }

        private static bool IsMsiUninstallCommand(string uninstallString)
        {
            return !string.IsNullOrWhiteSpace(uninstallString) &&
                   uninstallString.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Takes the first '{' and the next '}' after it, braces included. Example: "a{b}c" gives
        /// "{b}". With no '{', or no '}' after it, the result is null.
        /// </summary>
        private static string ExtractProductCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            int openBraceIndex = value.IndexOf('{');
            int closeBraceIndex = value.IndexOf('}', openBraceIndex >= 0 ? openBraceIndex : 0);

            if (openBraceIndex >= 0 && closeBraceIndex > openBraceIndex)
            {
                return value.Substring(openBraceIndex, closeBraceIndex - openBraceIndex + 1);
            }

            return null;
        }

        private static bool TrySplitCommandLine(string commandLine, out string fileName, out string arguments)
        {
            fileName = null;
            arguments = string.Empty;

            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return false;
            }

            string trimmed = commandLine.Trim();

            if (trimmed.StartsWith("\"", StringComparison.Ordinal))
            {
                int secondQuoteIndex = trimmed.IndexOf("\"", 1, StringComparison.Ordinal);
                // IndexOf returns -1 when there is no closing quote, and 1 for an empty quoted
                // name; both cases are rejected.
                if (secondQuoteIndex <= 1)
                {
                    return false;
                }

                fileName = trimmed.Substring(1, secondQuoteIndex - 1);
                arguments = secondQuoteIndex + 1 < trimmed.Length
                    ? trimmed.Substring(secondQuoteIndex + 1).Trim()
                    : string.Empty;

                return true;
            }

            int exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Requires ".exe" after position 0; a string starting with ".exe" falls through to the
            // space split.
            if (exeIndex > 0)
            {
                int end = exeIndex + 4;
                fileName = trimmed.Substring(0, end);
                arguments = end < trimmed.Length
                    ? trimmed.Substring(end).Trim()
                    : string.Empty;

                return true;
            }

            int firstSpaceIndex = trimmed.IndexOf(' ');
            if (firstSpaceIndex <= 0)
            {
                fileName = trimmed;
                return true;
            }

            fileName = trimmed.Substring(0, firstSpaceIndex);
            arguments = trimmed.Substring(firstSpaceIndex + 1).Trim();
            return true;
        }

        /// <summary>
        /// Plain substring tests ignoring case; since "/s" is among them, any argument text
        /// containing "/s", such as "/S" or "/silent", counts as silent.
        /// </summary>
        private static bool ArgumentsContainSilentSwitch(string arguments)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                return false;
            }

            return arguments.IndexOf("/quiet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   arguments.IndexOf("/qn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   arguments.IndexOf("/silent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   arguments.IndexOf("/verysilent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   arguments.IndexOf("/s", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each run gets its own log file in the temp folder, made unique by a timestamp and a
        /// GUID, and its path is logged so the detailed installer log can be found. The installer
        /// is run quietly with no restart and a three-minute limit.
        /// </summary>
        private static Task<int> RunWiresockInstallerAsync(string installerPath, CancellationToken cancellationToken)
        {
            string logPath = Path.Combine(
                Path.GetTempPath(),
                $"DorviRia-WireSock-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log");

            string arguments = "/quiet /norestart /log \"" + logPath + "\"";

            App.LogInfo("Starting WireSock SDK installer. Detailed log: " + logPath);

            // Elevation is only needed for install/uninstall/service work.
            // Do not run the main application connection flow with runas.
            return RunElevatedProcessAndWaitAsync(
                installerPath,
                arguments,
                cancellationToken,
                WiresockInstallerTimeoutMs);
        }

        /// <summary>
        /// Both exact lookups run every time because the non-short-circuit &amp; operator is used;
        /// either name alone is not enough.
        /// </summary>
        private static bool IsWiresockSdkInstalled()
        {
            // Keep these checks specific enough to avoid treating unrelated software as
            // a valid WireSock SDK installation.
            bool sdkInstalled = IsInstalledProductDisplayName(WiresockSdkDisplayName);
            bool runtimeInstalled = IsInstalledProductDisplayName(WiresockRuntimeDisplayName);

            return sdkInstalled & runtimeInstalled;
        }

        /// <summary>
        /// Scans the same four hive and view combinations as GetInstalledWiresockProducts but stops
        /// at the first exact, trimmed, case-insensitive display-name match. A combination that
        /// fails to open is logged and skipped.
        /// </summary>
        private static bool IsInstalledProductDisplayName(string expectedDisplayName)
        {
            RegistryHive[] hives =
            {
                RegistryHive.LocalMachine,
                RegistryHive.CurrentUser
            };

            RegistryView[] views =
            {
                RegistryView.Registry64,
                RegistryView.Registry32
            };

            foreach (var hive in hives)
            {
                foreach (var view in views)
                {
                    try
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninstallKey = baseKey.OpenSubKey(UninstallRegistryPath))
                        {
                            if (uninstallKey == null)
                            {
                                continue;
                            }

                            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                            {
                                using (var productKey = uninstallKey.OpenSubKey(subKeyName))
                                {
                                    var displayName = productKey?.GetValue("DisplayName") as string;

                                    if (!string.IsNullOrWhiteSpace(displayName) &&
                                        string.Equals(displayName.Trim(), expectedDisplayName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.LogIgnoredException("Failed to read WireSock installer registry entry", ex);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When called off the UI thread, the popup is queued with BeginInvoke and this method
        /// returns without waiting; errors raised later on the dispatcher are not caught here. When
        /// there is no dispatcher, or the caller is already on it, the popup is built directly and
        /// any exception is logged.
        /// </summary>
        private static void ShowDorviRiaPopup(string title, string body, string okText = "متوجه شدم")
        {
            try
            {
                if (System.Windows.Application.Current?.Dispatcher != null &&
                    !System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ShowDorviRiaPopupOnUiThread(title, body, okText);
                    }));

                    return;
                }

                ShowDorviRiaPopupOnUiThread(title, body, okText);
            }
            catch (Exception ex)
            {
                App.LogError("DorviRia popup failed: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Applies the application's "ErrorDialogWindowStyle" resource when present and keeps the
        /// default style otherwise; the window is shown non-modally, centred and topmost, so
        /// nothing waits for it to close.
        /// </summary>
        private static void ShowDorviRiaPopupOnUiThread(string title, string body, string okText)
        {
            Style errorWindowStyle = null;

            try
            {
                errorWindowStyle = System.Windows.Application.Current?.Resources?["ErrorDialogWindowStyle"] as Style;
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to resolve popup style", ex);
            }

            var popup = new PopUp
            {
                TitleText = title,
                BodyText = body,
                OkText = okText,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true
            };

            if (errorWindowStyle != null)
            {
                popup.Style = errorWindowStyle;
            }

            popup.Show();
        }

        // ============================================================
        // Admin / Process
        // ============================================================

        private static bool IsRunningAsAdministrator()
        {
            // Checks whether the current token is in the Administrators role; any failure counts
            // as not admin, which makes RunElevatedProcessAndWaitAsync request elevation.
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to check administrator privileges", ex);
                return false;
            }
        }

        /// <summary>
        /// On the thread pool, starts the process directly when already admin, or through the shell
        /// with the runas verb otherwise, then polls every 500 ms. Returns the exit code, -2 after
        /// killing a process that outlived timeoutMs, or -1 when the process could not be started.
        /// Cancellation throws out of the wait without killing the process.
        /// </summary>
        private static Task<int> RunElevatedProcessAndWaitAsync(
            string fileName,
            string arguments,
            CancellationToken cancellationToken,
            int timeoutMs)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    bool needsElevation = !IsRunningAsAdministrator();

                    // UseShellExecute must be true for the runas verb to take effect, so it is
                    // tied to needsElevation.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments ?? string.Empty,
                        UseShellExecute = needsElevation,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    if (needsElevation)
                    {
                        startInfo.Verb = "runas";
                    }

                    using (var process = new Process { StartInfo = startInfo })
                    {
                        // Start returns false when no new process was started. A refused elevation
                        // prompt throws instead, and the general catch turns that into -1.
                        if (!process.Start())
                        {
                            return ProcessStartFailedExitCode;
                        }

                        var stopwatch = Stopwatch.StartNew();

                        while (!process.WaitForExit(500))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // A timeout of zero or less turns off the limit, so the loop waits
                            // until exit or cancellation.
                            if (timeoutMs > 0 && stopwatch.ElapsedMilliseconds > timeoutMs)
                            {
                                try
                                {
                                    if (!process.HasExited)
                                    {
                                        process.Kill();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    App.LogIgnoredException("Failed to kill timed out process '" + fileName + "'", ex);
                                }

                                App.LogWarning("Process timed out: " + fileName + " " + arguments);

                                return ProcessTimedOutExitCode;
                            }
                        }

                        return process.ExitCode;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    App.LogError("Failed to run elevated process '" + fileName + "': " + ex.Message, null);
                    return ProcessStartFailedExitCode;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Stops the SDK session for at most 12 seconds, then clears the running flag and resets
        /// the network lock for at most 4 seconds. It never throws, so every failure and cancel
        /// path can call it safely. On timeout the stop keeps running in the background and a later
        /// fault is only logged.
        /// </summary>
        public static async Task DisconnectWiresockSdkAsync()
        {
            try
            {
                using (var stopCts = new CancellationTokenSource(WiresockDisconnectTimeout))
                {
                    Task stopTask = WiresockSdkSession.StopAsync(stopCts.Token);
                    // A separate delay task ends the wait even if StopAsync ignores its token.
                    Task completedTask = await Task.WhenAny(stopTask, Task.Delay(WiresockDisconnectTimeout)).ConfigureAwait(false);

                    if (ReferenceEquals(completedTask, stopTask))
                    {
                        await stopTask.ConfigureAwait(false);
                    }
                    else
                    {
                        stopCts.Cancel();
                        // The discarded continuation observes the abandoned stop task, logging its
                        // exception only if it faults.
                        _ = stopTask.ContinueWith(
                            task => App.LogIgnoredException("WireSock SDK stop completed after timeout", task.Exception),
                            TaskContinuationOptions.OnlyOnFaulted);
                        App.LogWarning($"WireSock SDK stop timed out after {WiresockDisconnectTimeout.TotalSeconds:0} seconds");
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                App.LogWarning("WireSock SDK stop canceled", ex);
            }
            catch (Exception ex)
            {
                App.LogError("WireSock SDK stop failed", ex);
            }
            finally
            {
                // Runs on every path, so the UI-facing running state is cleared even when stopping
                // failed or timed out.
                IsWiresockRunning = false;
                await TryResetWiresockNetworkLockAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs the blocking reset on the thread pool and waits at most 4 seconds; on timeout the
        /// reset continues in the background. Its bool result and any exception are ignored apart
        /// from logging.
        /// </summary>
        private static async Task TryResetWiresockNetworkLockAsync()
        {
            try
            {
                Task<bool> resetTask = Task.Run(() => WiresockSdkSession.TryResetNetworkLock());
                if (ReferenceEquals(await Task.WhenAny(resetTask, Task.Delay(WiresockNetworkLockResetTimeout)).ConfigureAwait(false), resetTask))
                {
                    await resetTask.ConfigureAwait(false);
                }
                else
                {
                    App.LogWarning($"WireSock SDK network-lock reset timed out after {WiresockNetworkLockResetTimeout.TotalSeconds:0} seconds");
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("WireSock SDK network-lock reset failed", ex);
            }
        }

        /// <summary>
        /// Same as IsWiresockConnectionVerified: both the running flag and the session's transport
        /// verification must hold.
        /// </summary>
        public static bool IsWiresockTunnelActive()
        {
            return IsWiresockConnectionVerified();
        }

        /// <summary>
        /// Reports only that a session exists; it can be true while the transport is unverified or
        /// the running flag is false.
        /// </summary>
        public static bool IsWiresockSdkSessionActive()
        {
            return WiresockSdkSession.HasSession;
        }

        public static bool IsWiresockConnectionVerified()
        {
            return IsWiresockRunning && WiresockSdkSession.IsTransportVerified;
        }

        /// <summary>
        /// Both outputs start at -1. Values are filled only when the connection is verified and the
        /// RTT estimate is positive, and then loss is filled too. Example: RTT 42 and loss 0.05
        /// give latency 42, loss 5 and true; RTT 0 gives false with both -1.
        /// </summary>
        public static bool TryGetWiresockConnectionStats(out float latencyMs, out float packetLossPercent)
        {
            latencyMs = -1f;
            packetLossPercent = -1f;

            if (!IsWiresockConnectionVerified())
            {
                return false;
            }

            var stats = WiresockSdkSession.GetTunnelStatsSnapshot();
            bool hasValidSample = stats.EstimatedRtt > 0;

            if (hasValidSample)
            {
                latencyMs = stats.EstimatedRtt;
            }

            if (hasValidSample)
            {
                packetLossPercent = NormalizePacketLossPercent(stats.EstimatedLoss);
            }

            return latencyMs > 0f || packetLossPercent >= 0f;
        }

        /// <summary>
        /// NaN, infinity and negatives become -1. Values above 0 up to 1 are read as ratios and
        /// multiplied by 100, and anything above 100 is capped. Examples: 0.25 gives 25, 1 gives
        /// 100, 1.5 stays 1.5, 250 gives 100, and 0 stays 0.
        /// </summary>
        private static float NormalizePacketLossPercent(float estimatedLoss)
        {
            if (float.IsNaN(estimatedLoss) || float.IsInfinity(estimatedLoss) || estimatedLoss < 0)
            {
                return -1f;
            }

            // WireSock can report either a 0..1 ratio or an already 0..100 value.
            // Normalize both to the 0..100 format expected by the UI.
            float percent = estimatedLoss;
            if (percent > 0 && percent <= 1)
            {
                percent *= 100f;
            }

            if (percent > 100)
            {
                percent = 100f;
            }

            return percent;
        }

        /// <summary>
        /// Runs the synchronous check on the thread pool; it only reads two flags, so the result is
        /// the same as calling IsWiresockTunnelActive directly.
        /// </summary>
        public static Task<bool> IsWiresockTunnelActiveAsync()
        {
            return Task.Run(() => IsWiresockTunnelActive());
        }
    }
}
