/*
 * Runs one process-wide tunnel through the WgBoosterNative API. Start copies the config into
 * native memory, creates a handle and tunnel, applies the requested network lock and starts the
 * tunnel; Stop stops, drops and releases in the reverse order. All session state lives in static
 * fields guarded by SyncRoot, and Stop swaps those fields out under the lock before making the
 * native calls with the captured values. Transport health is judged from native event callbacks
 * and, when the events do not settle it, from polled tunnel stats. Native log lines are trimmed,
 * throttled for empty reads and passed to App logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MelneVia.DorviRia
{
    internal static class WiresockSdkSession
    {
        private const string TunnelDisplayName = "DorviRia";
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Both callbacks are held in static readonly fields so the delegates stay reachable for as
        /// long as native code may call them through any handle.
        /// </summary>
        private static readonly WgBoosterNative.WgTunnelEventLogger EventCallback = OnTunnelEvent;
        private static readonly WgBoosterNative.WgLogPrinter LogCallback = OnWireSockLog;

        /// <summary>
        /// IntPtr.Zero means no session. _useVirtualAdapter must always describe this handle,
        /// because every later native call picks the wgb_ or wgbp_ function from it.
        /// </summary>
        private static IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Set only after create_tunnel succeeds. Stop uses it to decide whether stop_tunnel and
        /// drop_tunnel are needed before the handle is released.
        /// </summary>
        private static bool _tunnelCreated;
        private static bool _useVirtualAdapter;
        /// <summary>
        /// Set by positive events or established stats and cleared by error or disconnect events.
        /// Readers also compare the two timestamps below, so the flag alone does not prove a live
        /// transport.
        /// </summary>
        private static volatile bool _transportVerified;
        /// <summary>
        /// DateTime.MinValue means no event of that kind since the last reset.
        /// HasRecentPositiveWireSockEventLocked compares the two stamps.
        /// </summary>
        private static DateTime _lastPositiveEventUtc = DateTime.MinValue;
        private static DateTime _lastNegativeEventUtc = DateTime.MinValue;
        /// <summary>
        /// Owns the native strings that the created tunnel's settings point to. They are freed only
        /// by Stop, after the handle has been released.
        /// </summary>
        private static NativeStringScope _activeConfigStrings;
        private static string _activeEndpoint;
        /// <summary>
        /// Throttle state for empty-read log lines: the number of messages seen since the last one
        /// was written, and the time it was written.
        /// </summary>
        private static int _suppressedEmptyReadLogCount;
        private static DateTime _lastEmptyReadLogUtc = DateTime.MinValue;
        /// <summary>
        /// A counter rather than a flag, so overlapping Stop calls each add and remove their own
        /// count. It is changed with Interlocked outside SyncRoot, so event callbacks can see a
        /// stop is running even after the session fields are cleared.
        /// </summary>
        private static int _nativeStopsInProgress;

        public static string ActiveEndpoint
        {
            get
            {
                lock (SyncRoot)
                {
                    return _activeEndpoint;
                }
            }
        }

        public static string ActiveEndpointHost
        {
            // Example: an endpoint of "[::1]:51820" gives "::1", "host:51820" gives "host", and
            // null or blank gives null.
            get { return ExtractEndpointHost(ActiveEndpoint); }
        }

        public static bool IsActive
        {
            get
            {
                lock (SyncRoot)
                {
                    return IsActiveLocked();
                }
            }
        }

        /// <summary>
        /// True as soon as a handle exists, even before the tunnel is created or started. IsActive
        /// asks the native side whether the tunnel is running.
        /// </summary>
        public static bool HasSession
        {
            get
            {
                lock (SyncRoot)
                {
                    return _handle != IntPtr.Zero || _tunnelCreated;
                }
            }
        }

        public static bool IsTransportVerified
        {
            get
            {
                lock (SyncRoot)
                {
                    // Needs both a running tunnel and evidence of traffic from an event or from
                    // stats.
                    return IsActiveLocked() && HasVerifiedTransportLocked();
                }
            }
        }

        /// <summary>
        /// Applies the kill switch or disables it, then checks the result at up to three levels:
        /// the set call, a read-back on the handle and, when the tunnel is running, the driver
        /// itself. Any mismatch or exception returns false and is logged.
        /// </summary>
        public static bool SetNetworkLockEnabled(bool enabled)
        {
            lock (SyncRoot)
            {
                // With no handle there is nothing to configure. Start therefore calls this only
                // after the handle and tunnel exist.
                if (_handle == IntPtr.Zero) return false;

                try
                {
                    WgBoosterNative.ConfigureDllSearchPath();
                    WgBoosterNative.WgbNetworkLockMode mode =
                        enabled
                            ? WgBoosterNative.WgbNetworkLockMode.KillSwitchInProcess
                            : WgBoosterNative.WgbNetworkLockMode.Disabled;

                    if (!SetNetworkLockMode(_handle, mode, _useVirtualAdapter))
                    {
                        App.LogError("WireSock SDK failed to set network lock mode to " + mode + ". lastError=" + Marshal.GetLastWin32Error());
                        return false;
                    }

                    // A successful set call is not trusted alone; the mode is read back from the
                    // handle and compared.
                    WgBoosterNative.WgbNetworkLockMode actualMode = GetNetworkLockMode(_handle, _useVirtualAdapter);
                    if (actualMode != mode)
                    {
                        App.LogError("WireSock SDK network lock verification failed. requested=" + mode + ", actual=" + actualMode);
                        return false;
                    }

                    // The driver check is skipped while the tunnel is not running. During Start
                    // this is the case, so Start repeats the driver wait itself after StartTunnel.
                    if (IsActiveLocked() &&
                        !WaitForNetworkLockDriverStateLocked(enabled, TimeSpan.FromSeconds(2)))
                    {
                        App.LogError("WireSock SDK network lock mode changed on handle but not at Driver level. " +
                                     "requested=" + mode);
                        return false;
                    }

                    App.LogInfo("WireSock SDK network lock mode verified on tunnel handle: " + mode);
                    return true;
                }
                catch (Exception ex)
                {
                    App.LogError("WireSock SDK network lock mode update failed: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Polls IsTransportVerified every 500 ms on a pool thread until it is true or the timeout
        /// passes. A 3-second timeout gives about six polls plus the final check. Cancellation
        /// surfaces as an OperationCanceledException from the returned task rather than a false
        /// result.
        /// </summary>
        public static Task<bool> WaitForTransportReadyAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed < timeout)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (IsTransportVerified) return true;
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                }

                // One last check after the loop, so a transport verified during the final delay
                // still counts.
                return IsTransportVerified;
            }, cancellationToken);
        }

        /// <summary>
        /// Asks the driver directly, without a handle, so this works with no session open. Any
        /// exception is logged and reported as inactive.
        /// </summary>
        public static bool IsNetworkLockActiveAtDriverLevel()
        {
            try
            {
                WgBoosterNative.ConfigureDllSearchPath();
                return WgBoosterNative.wg_is_network_lock_active();
            }
            catch (Exception ex)
            {
                App.LogError("WireSock SDK driver network lock check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Polls the driver every 50 ms until it matches expectedState or the timeout passes; a
        /// 2-second timeout allows about 40 polls. The do-while makes at least one check even with
        /// a zero timeout. Callers hold SyncRoot, so tunnel event callbacks and property readers
        /// block while this sleeps.
        /// </summary>
        private static bool WaitForNetworkLockDriverStateLocked(bool expectedState, TimeSpan timeout)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            do
            {
                bool actualState = IsNetworkLockActiveAtDriverLevel();
                if (actualState == expectedState)
                {
                    return true;
                }

                Thread.Sleep(50);
            }
            while (stopwatch.Elapsed < timeout);

            // Read once more only so the log shows the state seen at the end.
            bool finalState = IsNetworkLockActiveAtDriverLevel();
            App.LogError("WireSock SDK driver network lock verification failed. " +
                         "expected=" + expectedState + ", actual=" + finalState);
            return false;
        }

        /// <summary>
        /// Returns a default WgbStats when there is no handle or the read throws. Callers cannot
        /// tell these zeroed stats apart from real stats that are all zero.
        /// </summary>
        public static WgBoosterNative.WgbStats GetTunnelStatsSnapshot()
        {
            lock (SyncRoot)
            {
                if (_handle == IntPtr.Zero)
                {
                    return new WgBoosterNative.WgbStats();
                }

                try
                {
                    WgBoosterNative.ConfigureDllSearchPath();
                    return GetTunnelState(_handle, _useVirtualAdapter);
                }
                catch (Exception ex)
                {
                    App.LogIgnoredException("Failed to read WireSock tunnel state", ex);
                    return new WgBoosterNative.WgbStats();
                }
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot. A native failure is logged and treated as not active.
        /// </summary>
        private static bool IsActiveLocked()
        {
            if (_handle == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                WgBoosterNative.ConfigureDllSearchPath();
                return GetTunnelActive(_handle, _useVirtualAdapter);
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to read WireSock active state", ex);
                return false;
            }
        }

        /// <summary>
        /// Verification order: a cached positive result with no later negative event, then live
        /// stats (which can set the cache), then the cache again if the stats read failed or showed
        /// nothing.
        /// </summary>
        private static bool HasVerifiedTransportLocked()
        {
            if (_handle == IntPtr.Zero)
            {
                return false;
            }

            // Fast path that avoids a native stats call while the last event was positive.
            if (_transportVerified && HasRecentPositiveWireSockEventLocked())
            {
                return true;
            }

            try
            {
                WgBoosterNative.WgbStats stats = GetTunnelState(_handle, _useVirtualAdapter);
                // Stats showing a handshake or received data verify the transport even if no
                // positive event ever arrived.
                if (StatsIndicateEstablishedTransport(stats))
                {
                    MarkTransportVerifiedLocked("state");
                    return true;
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to verify WireSock transport state", ex);
            }

            // Reached when stats do not show an established transport or the read threw. An
            // earlier positive event still counts unless a later negative one superseded it.
            if (_transportVerified)
            {
                return HasRecentPositiveWireSockEventLocked();
            }

            return false;
        }

        /// <summary>
        /// No time window applies: a positive event counts until a newer negative event or a reset.
        /// Example: a positive event at 10:00 and a disconnect at 10:01 give false; a new positive
        /// event at 10:02 gives true again.
        /// </summary>
        private static bool HasRecentPositiveWireSockEventLocked()
        {
            if (_lastPositiveEventUtc == DateTime.MinValue)
            {
                return false;
            }

            if (_lastNegativeEventUtc != DateTime.MinValue &&
                _lastNegativeEventUtc > _lastPositiveEventUtc)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Either sign suffices. A handshake age of zero or more, or any received bytes, means
        /// established. A negative handshake age with zero received bytes means not established.
        /// </summary>
        private static bool StatsIndicateEstablishedTransport(WgBoosterNative.WgbStats stats)
        {
            if (stats.TimeSinceLastHandshake >= 0)
            {
                return true;
            }

            if (stats.RxBytes > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also stamps the positive time, which is why a stats-based verification can outweigh an
        /// older negative event.
        /// </summary>
        private static void MarkTransportVerifiedLocked(string source)
        {
            _transportVerified = true;
            _lastPositiveEventUtc = DateTime.UtcNow;
            App.LogInfo("WireSock SDK transport verified by " + source);
        }

        /// <summary>
        /// The caller must hold SyncRoot. Stamping the negative time makes later checks ignore
        /// earlier positive events until a new one arrives.
        /// </summary>
        private static void MarkTransportUnverifiedLocked(WgBoosterNative.WgTunnelEventType eventType, uint status)
        {
            _transportVerified = false;
            _lastNegativeEventUtc = DateTime.UtcNow;
            App.LogWarning("WireSock SDK transport event " + eventType + " status=" + status);
        }

        /// <summary>
        /// Clears the flag and both stamps, so evidence from an earlier tunnel cannot verify a new
        /// one.
        /// </summary>
        private static void ResetTransportVerificationStateLocked()
        {
            _transportVerified = false;
            _lastPositiveEventUtc = DateTime.MinValue;
            _lastNegativeEventUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Removes a trailing port from an endpoint string without resolving it. Bracketed IPv6
        /// hosts and hosts with a single colon lose their port; anything else is returned trimmed.
        /// </summary>
        private static string ExtractEndpointHost(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return null;
            }

            endpoint = endpoint.Trim();
            // Bracket form: for "[::1]:51820" the closing bracket is at index 4, so the text
            // between the brackets, "::1", is returned. Empty brackets fall through to the colon
            // rule.
            if (endpoint.StartsWith("[", StringComparison.Ordinal))
            {
                int closing = endpoint.IndexOf(']');
                if (closing > 1)
                {
                    return endpoint.Substring(1, closing - 1);
                }
            }

            // A port is cut only when there is exactly one colon after position 0. For
            // "host:51820" the result is "host". An unbracketed "fe80::1" has several colons and
            // is returned whole, as is ":51820".
            int separator = endpoint.LastIndexOf(':');
            if (separator > 0 && endpoint.IndexOf(':') == separator)
            {
                return endpoint.Substring(0, separator);
            }

            return endpoint;
        }

        public static Task<bool> StartAsync(WireSockTunnelConfig config, CancellationToken cancellationToken)
        {
            // Runs the blocking Start on a pool thread. A token already cancelled before the task
            // starts cancels it without calling Start.
            return Task.Run(() => Start(config, cancellationToken), cancellationToken);
        }

        public static Task StopAsync(CancellationToken cancellationToken)
        {
            // This is a graceful async wrapper over a synchronous native stop.
            return Task.Run(() => Stop(false), cancellationToken);
        }

        /// <summary>
        /// Tears down the current session and reports whether every native step succeeded. Field
        /// state is reset under SyncRoot first; the native calls then use the captured copies, so a
        /// concurrent Start sees an empty session at once. preserveNetworkLock is passed to
        /// drop_tunnel only.
        /// </summary>
        public static bool Stop(bool preserveNetworkLock)
        {
            IntPtr handle;
            bool tunnelCreated;
            bool useVirtualAdapter;
            NativeStringScope nativeStrings;

            lock (SyncRoot)
            {
                // No handle: only managed state is cleared, including any leftover native strings,
                // and the result is success.
                if (_handle == IntPtr.Zero)
                {
                    _tunnelCreated = false;
                    _useVirtualAdapter = false;
                    ResetTransportVerificationStateLocked();
                    _activeEndpoint = null;
                    DisposeActiveConfigStrings();
                    return true;
                }

                // Captures the handle, its mode and the string owner before clearing the fields.
                // Each native call below must use the mode the handle was created with.
                handle = _handle;
                tunnelCreated = _tunnelCreated;
                useVirtualAdapter = _useVirtualAdapter;
                nativeStrings = _activeConfigStrings;
                _handle = IntPtr.Zero;
                _tunnelCreated = false;
                _useVirtualAdapter = false;
                ResetTransportVerificationStateLocked();
                _activeEndpoint = null;
                _activeConfigStrings = null;
            }

            bool success = true;
            // Raised before stop_tunnel so that Disconnected or TunnelError events caused by this
            // stop do not mark the transport unverified.
            Interlocked.Increment(ref _nativeStopsInProgress);
            try
            {
                // A handle whose tunnel creation failed has no tunnel to stop or drop, only the
                // handle to release. Each step runs even if the previous one threw.
                if (tunnelCreated)
                {
                    try
                    {
                        StopTunnel(handle, useVirtualAdapter);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        App.LogError("WireSock SDK stop_tunnel failed: " + ex.Message);
                    }

                    try
                    {
                        DropTunnel(handle, preserveNetworkLock, useVirtualAdapter);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        App.LogError("WireSock SDK drop_tunnel failed: " + ex.Message);
                    }
                }
            }
            finally
            {
                try
                {
                    try
                    {
                        // Released in finally so the handle is freed even if stop or drop threw
                        // unexpectedly.
                        ReleaseHandle(handle, useVirtualAdapter);
                        if (useVirtualAdapter)
                        {
                            // The naming helper runs after release in virtual adapter mode.
                            WiresockVirtualAdapterNaming.TryApply();
                        }
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        App.LogError("WireSock SDK release_handle failed: " + ex.Message);
                    }

                    // Freed only after the handle is released, so the native side no longer holds
                    // the config string pointers when they are freed.
                    nativeStrings?.Dispose();
                    CleanupWireSockCaptureFiles();
                }
                finally
                {
                    Interlocked.Decrement(ref _nativeStopsInProgress);
                }
            }

            return success;
        }

        /// <summary>
        /// Resets the driver network lock only if it is active; an inactive lock counts as success.
        /// It needs no handle, so it can run without a session.
        /// </summary>
        public static bool TryResetNetworkLock()
        {
            try
            {
                WgBoosterNative.ConfigureDllSearchPath();
                if (WgBoosterNative.wg_is_network_lock_active())
                {
                    return WgBoosterNative.wg_reset_network_lock();
                }

                return true;
            }
            catch (Exception ex)
            {
                App.LogError("WireSock SDK network-lock reset check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds and starts the tunnel while holding SyncRoot throughout. Every failure path calls
        /// Stop(false), which releases the handle and any owned strings. Cancellation rethrows
        /// after that cleanup; other failures log and return false.
        /// </summary>
        private static bool Start(WireSockTunnelConfig config, CancellationToken cancellationToken)
        {
            if (config == null || !config.IsValid())
            {
                App.LogError("WireSock SDK in-memory config is missing required values");
                return false;
            }

            NativeStringScope nativeStrings = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Ends any earlier session first, outside the lock, so only one handle exists at a
                // time.
                Stop(false);
                // Stop and SetNetworkLockEnabled are called again while this lock is held. Monitor
                // locks are reentrant, so those nested calls proceed on this thread.
                lock (SyncRoot)
                {
                    ResetTransportVerificationStateLocked();
                    cancellationToken.ThrowIfCancellationRequested();
                    // Set before the handle exists so ActiveEndpoint reflects the attempt. Every
                    // failure path's Stop clears it again.
                    _activeEndpoint = config.Endpoint;

                    try
                    {
                        CleanupWireSockCaptureFiles();
                        WgBoosterNative.ConfigureDllSearchPath();
                        WgBoosterNative.wgb_set_log_verbosity(WgBoosterNative.WgbLogVerbosity.Full);
                        // Stored before GetHandle so that the Stop on any later failure releases
                        // the handle with the matching function family.
                        _useVirtualAdapter = config.UseVirtualAdapter;
                        _handle = GetHandle(config.UseVirtualAdapter);
                        if (_handle == IntPtr.Zero)
                        {
                            App.LogError("WireSock SDK failed to create wgb handle. lastError=" + Marshal.GetLastWin32Error());
                            // Here the handle is zero, so Stop only resets managed state.
                            Stop(false);
                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // Owned locally until the tunnel is created, so the finally block frees
                        // these strings if creation fails or throws.
                        nativeStrings = new NativeStringScope();
                        WgBoosterNative.WgbInterfaceEx interfaceSettings = CreateInterfaceSettings(config, nativeStrings);
                        WgBoosterNative.WgbPeer peerSettings = CreatePeerSettings(config, nativeStrings);
                        WgBoosterNative.WgbExtraEx extraSettings = CreateExtraSettings(config, nativeStrings);

                        if (!CreateTunnel(
                            _handle,
                            TunnelDisplayName,
                            ref interfaceSettings,
                            ref peerSettings,
                            ref extraSettings,
                            config.UseVirtualAdapter))
                        {
                            App.LogError(
                                "WireSock SDK failed to create tunnel from in-memory config. " +
                                "lastError=" + Marshal.GetLastWin32Error() +
                                ", hasAmnezia=" + HasAmneziaSettings(config));
                            Stop(false);
                            return false;
                        }

                        // Ownership moves to the session. Nulling the local keeps the finally
                        // block from freeing memory the tunnel settings still point to.
                        _activeConfigStrings = nativeStrings;
                        nativeStrings = null;
                        _tunnelCreated = true;

                        App.LogInfo(
                            "WireSock SDK mode selected: " +
                            (config.UseVirtualAdapter ? "LAC virtual adapter" : "transparent"));

                        cancellationToken.ThrowIfCancellationRequested();
                        // The lock mode is applied even when the kill switch is off. A failure to
                        // disable is logged inside SetNetworkLockEnabled but does not stop the
                        // start; only a failure to enable a requested kill switch aborts.
                        bool networkLockRequested = NetworkLockSettings.IsEnabled;
                        if (!SetNetworkLockEnabled(networkLockRequested) && networkLockRequested)
                        {
                            App.LogError("WireSock SDK could not enable the requested Kill Switch");
                            Stop(false);
                            return false;
                        }

                        // The tunnel starts only after the lock mode is set, so a requested kill
                        // switch is in place before traffic begins.
                        if (!StartTunnel(_handle, config.UseVirtualAdapter))
                        {
                            App.LogError(
                                "WireSock SDK failed to start tunnel. " +
                                "lastError=" + Marshal.GetLastWin32Error() +
                                ", hasAmnezia=" + HasAmneziaSettings(config));
                            Stop(false);
                            return false;
                        }

                        if (config.UseVirtualAdapter)
                        {
                            WiresockVirtualAdapterNaming.TryApply();
                        }

                        // The handle reported the mode earlier, but the driver-level check was
                        // skipped while the tunnel was not running. It is enforced here, waiting
                        // up to 2 seconds.
                        if (networkLockRequested &&
                            !WaitForNetworkLockDriverStateLocked(true, TimeSpan.FromSeconds(2)))
                        {
                            App.LogError("WireSock SDK started the tunnel but Driver Network Lock is not active");
                            Stop(false);
                            return false;
                        }

                        if (networkLockRequested)
                        {
                            App.LogInfo("WireSock SDK Kill Switch verified active at Driver level");
                        }

                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        Stop(false);
                        throw;
                    }
                    catch (DllNotFoundException ex)
                    {
                        App.LogWarning("WireSock SDK DLL not found: " + ex.Message);
                        Stop(false);
                        return false;
                    }
                    catch (BadImageFormatException ex)
                    {
                        App.LogError("WireSock SDK DLL architecture mismatch: " + ex.Message);
                        Stop(false);
                        return false;
                    }
                    catch (EntryPointNotFoundException ex)
                    {
                        App.LogWarning("WireSock SDK API entry point not found: " + ex.Message);
                        Stop(false);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        App.LogError("WireSock SDK start failed: " + ex.Message);
                        Stop(false);
                        return false;
                    }
                }
            }
            finally
            {
                // Non-null only when ownership was never transferred, i.e. the start failed before
                // or during tunnel creation.
                nativeStrings?.Dispose();
            }
        }

        /// <summary>
        /// The last two arguments are passed as the fixed values false and true. This and the
        /// helpers below differ only in calling wgbp_ functions in virtual adapter mode and wgb_
        /// functions otherwise.
        /// </summary>
        private static IntPtr GetHandle(bool useVirtualAdapter)
        {
            if (!useVirtualAdapter)
            {
                return WgBoosterNative.wgb_get_handle_ex(
                    LogCallback,
                    WgBoosterNative.WgbLogLevel.Error,
                    EventCallback,
                    false,
                    true);
            }

            return WgBoosterNative.wgbp_get_handle_ex(
                LogCallback,
                WgBoosterNative.WgbLogLevel.Error,
                EventCallback,
                false,
                true);
        }

        private static bool CreateTunnel(
            IntPtr handle,
            string configName,
            ref WgBoosterNative.WgbInterfaceEx interfaceSettings,
            ref WgBoosterNative.WgbPeer peerSettings,
            ref WgBoosterNative.WgbExtraEx extraSettings,
            bool useVirtualAdapter)
        {
            if (!useVirtualAdapter)
            {
                return WgBoosterNative.wgb_create_tunnel_ex(
                    handle,
                    configName,
                    ref interfaceSettings,
                    ref peerSettings,
                    ref extraSettings);
            }

            return WgBoosterNative.wgbp_create_tunnel_ex(
                handle,
                configName,
                ref interfaceSettings,
                ref peerSettings,
                ref extraSettings);
        }

        private static bool StartTunnel(IntPtr handle, bool useVirtualAdapter)
        {
            return useVirtualAdapter
                ? WgBoosterNative.wgbp_start_tunnel(handle)
                : WgBoosterNative.wgb_start_tunnel(handle);
        }

        private static void StopTunnel(IntPtr handle, bool useVirtualAdapter)
        {
            if (useVirtualAdapter)
            {
                WgBoosterNative.wgbp_stop_tunnel(handle);
                return;
            }

            WgBoosterNative.wgb_stop_tunnel(handle);
        }

        private static void DropTunnel(IntPtr handle, bool preserveNetworkLock, bool useVirtualAdapter)
        {
            if (useVirtualAdapter)
            {
                WgBoosterNative.wgbp_drop_tunnel(handle, preserveNetworkLock);
                return;
            }

            WgBoosterNative.wgb_drop_tunnel(handle, preserveNetworkLock);
        }

        private static void ReleaseHandle(IntPtr handle, bool useVirtualAdapter)
        {
            if (useVirtualAdapter)
            {
                WgBoosterNative.wgbp_release_handle(handle);
                return;
            }

            WgBoosterNative.wgb_release_handle(handle);
        }

        private static bool GetTunnelActive(IntPtr handle, bool useVirtualAdapter)
        {
            return useVirtualAdapter
                ? WgBoosterNative.wgbp_get_tunnel_active(handle)
                : WgBoosterNative.wgb_get_tunnel_active(handle);
        }

        private static WgBoosterNative.WgbStats GetTunnelState(IntPtr handle, bool useVirtualAdapter)
        {
            return useVirtualAdapter
                ? WgBoosterNative.wgbp_get_tunnel_state(handle)
                : WgBoosterNative.wgb_get_tunnel_state(handle);
        }

        private static bool SetNetworkLockMode(
            IntPtr handle,
            WgBoosterNative.WgbNetworkLockMode mode,
            bool useVirtualAdapter)
        {
            return useVirtualAdapter
                ? WgBoosterNative.wgbp_set_network_lock_mode(handle, mode)
                : WgBoosterNative.wgb_set_network_lock_mode(handle, mode);
        }

        private static WgBoosterNative.WgbNetworkLockMode GetNetworkLockMode(
            IntPtr handle,
            bool useVirtualAdapter)
        {
            return useVirtualAdapter
                ? WgBoosterNative.wgbp_get_network_lock_mode(handle)
                : WgBoosterNative.wgb_get_network_lock_mode(handle);
        }

        /// <summary>
        /// Blank values become IntPtr.Zero. Every non-blank value is copied into memory owned by
        /// nativeStrings, which must stay alive while the tunnel uses these settings.
        /// </summary>
        private static WgBoosterNative.WgbInterfaceEx CreateInterfaceSettings(
            WireSockTunnelConfig config,
            NativeStringScope nativeStrings)
        {
            return new WgBoosterNative.WgbInterfaceEx
            {
                PrivateKey = nativeStrings.Ansi(config.PrivateKey),
                Address = nativeStrings.Ansi(config.Address),
                Dns = nativeStrings.Ansi(config.Dns),
                Mtu = nativeStrings.Ansi(config.Mtu),
                ListenPort = nativeStrings.Ansi(config.ListenPort),
                Amnezia = CreateAmneziaSettings(config, nativeStrings)
            };
        }

        /// <summary>
        /// With no Amnezia value set, a default struct is returned. Otherwise every field is
        /// filled, and the blank ones still become IntPtr.Zero.
        /// </summary>
        private static WgBoosterNative.WgbAmneziaSettings CreateAmneziaSettings(
            WireSockTunnelConfig config,
            NativeStringScope nativeStrings)
        {
            if (!HasAmneziaSettings(config))
            {
                return new WgBoosterNative.WgbAmneziaSettings();
            }

            return new WgBoosterNative.WgbAmneziaSettings
            {
                Jc = nativeStrings.Ansi(config.AmneziaJc),
                Jmin = nativeStrings.Ansi(config.AmneziaJmin),
                Jmax = nativeStrings.Ansi(config.AmneziaJmax),
                Jd = nativeStrings.Ansi(config.AmneziaJd),
                Id = nativeStrings.Ansi(config.AmneziaId),
                Ip = nativeStrings.Ansi(config.AmneziaIp),
                Ib = nativeStrings.Ansi(config.AmneziaIb),
                S1 = nativeStrings.Ansi(config.AmneziaS1),
                S2 = nativeStrings.Ansi(config.AmneziaS2),
                S3 = nativeStrings.Ansi(config.AmneziaS3),
                S4 = nativeStrings.Ansi(config.AmneziaS4),
                H1 = nativeStrings.Ansi(config.AmneziaH1),
                H2 = nativeStrings.Ansi(config.AmneziaH2),
                H3 = nativeStrings.Ansi(config.AmneziaH3),
                H4 = nativeStrings.Ansi(config.AmneziaH4)
            };
        }

        private static WgBoosterNative.WgbPeer CreatePeerSettings(
            WireSockTunnelConfig config,
            NativeStringScope nativeStrings)
        {
            return new WgBoosterNative.WgbPeer
            {
                PublicKey = nativeStrings.Ansi(config.PublicKey),
                PresharedKey = nativeStrings.Ansi(config.PresharedKey),
                AllowedIps = nativeStrings.Ansi(config.AllowedIps),
                Endpoint = nativeStrings.Ansi(config.Endpoint),
                PersistentKeepalive = config.PersistentKeepalive
            };
        }

        /// <summary>
        /// Size is set to the managed struct's marshalled size. The two app lists are copied as
        /// UTF-16 strings and the IP list as ANSI; DisallowedIps feeds the native IgnoredIps field.
        /// </summary>
        private static WgBoosterNative.WgbExtraEx CreateExtraSettings(
            WireSockTunnelConfig config,
            NativeStringScope nativeStrings)
        {
            return new WgBoosterNative.WgbExtraEx
            {
                Size = (UIntPtr)Marshal.SizeOf(typeof(WgBoosterNative.WgbExtraEx)),
                AllowedApps = nativeStrings.Unicode(config.AllowedApps),
                IgnoredIps = nativeStrings.Ansi(config.DisallowedIps),
                DisallowedApps = nativeStrings.Unicode(config.DisallowedApps)
            };
        }

        /// <summary>
        /// Tracks unmanaged string copies so that one Dispose frees them all. The pointers it
        /// returns are valid only until Dispose runs.
        /// </summary>
        private sealed class NativeStringScope : IDisposable
        {
            private readonly List<IntPtr> _allocatedPointers = new List<IntPtr>();

            public IntPtr Ansi(string value)
            {
                // Null, empty or whitespace input allocates nothing and yields IntPtr.Zero, so
                // blank config values reach native code as null pointers.
                if (string.IsNullOrWhiteSpace(value))
                {
                    return IntPtr.Zero;
                }

                IntPtr pointer = Marshal.StringToHGlobalAnsi(value);
                _allocatedPointers.Add(pointer);
                return pointer;
            }

            public IntPtr Unicode(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return IntPtr.Zero;
                }

                IntPtr pointer = Marshal.StringToHGlobalUni(value);
                _allocatedPointers.Add(pointer);
                return pointer;
            }

            /// <summary>
            /// Frees every recorded pointer and clears the list, so a second Dispose frees nothing
            /// twice.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < _allocatedPointers.Count; i++)
                {
                    if (_allocatedPointers[i] != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_allocatedPointers[i]);
                    }
                }

                _allocatedPointers.Clear();
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot. Frees the owned strings and clears the field so they
        /// cannot be freed again.
        /// </summary>
        private static void DisposeActiveConfigStrings()
        {
            if (_activeConfigStrings == null)
            {
                return;
            }

            _activeConfigStrings.Dispose();
            _activeConfigStrings = null;
        }

        /// <summary>
        /// Deletes wiresock_*.pcap files in the application base directory only, not in subfolders.
        /// It runs before a new handle is created and after a handle is released. A file that
        /// cannot be deleted is logged and skipped, and no exception escapes.
        /// </summary>
        private static void CleanupWireSockCaptureFiles()
        {
            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrWhiteSpace(baseDirectory) || !Directory.Exists(baseDirectory))
                {
                    return;
                }

                IEnumerable<string> files = Directory.EnumerateFiles(
                    baseDirectory,
                    "wiresock_*.pcap",
                    SearchOption.TopDirectoryOnly);

                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        App.LogIgnoredException("Failed to delete WireSock capture file '" + file + "'", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to clean WireSock capture files", ex);
            }
        }

        /// <summary>
        /// Called by native code through EventCallback. Handshake, connect and data events verify
        /// the transport, and error or disconnect events clear it; other event types are ignored.
        /// Exceptions are logged and swallowed so none propagate into the native caller.
        /// </summary>
        private static void OnTunnelEvent(WgBoosterNative.WgTunnelEvent tunnelEvent)
        {
            try
            {
                lock (SyncRoot)
                {
                    switch (tunnelEvent.Type)
                    {
                        case WgBoosterNative.WgTunnelEventType.HandshakeResponseReceived:
                            MarkTransportVerifiedLocked("handshake_response_received");
                            break;
                        case WgBoosterNative.WgTunnelEventType.Connected:
                            MarkTransportVerifiedLocked("connected_event");
                            break;
                        case WgBoosterNative.WgTunnelEventType.DataReceived:
                            MarkTransportVerifiedLocked("data_received");
                            break;
                        case WgBoosterNative.WgTunnelEventType.TunnelError:
                        case WgBoosterNative.WgTunnelEventType.Disconnected:
                            // During a Stop these negative events come from the teardown itself,
                            // so they are only logged and the verification state is left alone.
                            if (Volatile.Read(ref _nativeStopsInProgress) > 0)
                            {
                                App.LogInfo(
                                    "WireSock SDK transport event " + tunnelEvent.Type +
                                    " ignored during native stop. status=" + tunnelEvent.Status);
                            }
                            else
                            {
                                MarkTransportUnverifiedLocked(tunnelEvent.Type, tunnelEvent.Status);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("WireSock tunnel event handling failed", ex);
            }
        }

        /// <summary>
        /// Any one of the Amnezia values, Jc to H4 with Id, Ip and Ib, fills the Amnezia block.
        /// </summary>
        private static bool HasAmneziaSettings(WireSockTunnelConfig config)
        {
            if (config == null)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(config.AmneziaJc) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaJmin) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaJmax) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaJd) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaId) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaIp) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaIb) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaS1) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaS2) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaS3) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaS4) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaH1) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaH2) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaH3) ||
                   !string.IsNullOrWhiteSpace(config.AmneziaH4);
        }

        /// <summary>
        /// Called by native code through LogCallback. Blank messages are dropped and the rest are
        /// trimmed and cut to 2000 characters. Empty-read messages are throttled, and the rest are
        /// logged as warnings or info lines. Exceptions are swallowed so none reach the native
        /// caller.
        /// </summary>
        private static void OnWireSockLog(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                string normalized = message.Trim();
                if (normalized.Length > 2000)
                {
                    normalized = normalized.Substring(0, 2000);
                }

                // Empty-read lines are handled first, so they never reach the warning classifier.
                if (TryLogCondensedEmptyReadMessage(normalized))
                {
                    return;
                }

                if (IsImportantWireSockNativeWarning(normalized))
                {
                    App.LogWarning("WireSock SDK native log: " + normalized);
                }
                else
                {
                    App.LogInfo("WireSock SDK native log: " + normalized);
                }
            }
            catch (Exception ex)
            {
                App.LogIgnoredException("Failed to write WireSock native log", ex);
            }
        }

        /// <summary>
        /// Handles only empty-read messages, writing at most one summary per 10 minutes that
        /// includes the current message in the count. Example: the first message at 0:00 logs
        /// repeats=1; 50 more before 10:00 are counted silently; one at 10:05 logs repeats=51 and
        /// resets the count.
        /// </summary>
        private static bool TryLogCondensedEmptyReadMessage(string message)
        {
            if (!IsEmptyWireGuardReadMessage(message))
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            int suppressedCount;
            lock (SyncRoot)
            {
                _suppressedEmptyReadLogCount++;
                if (_lastEmptyReadLogUtc != DateTime.MinValue &&
                    now - _lastEmptyReadLogUtc < TimeSpan.FromMinutes(10))
                {
                    // Suppressed messages return true too, so the caller writes nothing for them.
                    return true;
                }

                _lastEmptyReadLogUtc = now;
                suppressedCount = _suppressedEmptyReadLogCount;
                _suppressedEmptyReadLogCount = 0;
            }

            App.LogInfo("WireSock SDK native log: empty WireGuard read reported; condensed repeats=" + suppressedCount);
            return true;
        }

        /// <summary>
        /// Both substrings must appear, matched case-insensitively.
        /// </summary>
        private static bool IsEmptyWireGuardReadMessage(string message)
        {
            return message.IndexOf("wireguard_read returned", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   message.IndexOf("size = 0", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A warning is either one of the two phrases or an error-level JSON log line. Error-level
        /// lines that mention wireguard_read are excluded; empty reads were already filtered, so
        /// any others of that kind are logged as info.
        /// </summary>
        private static bool IsImportantWireSockNativeWarning(string message)
        {
            return message.IndexOf("Need handshake", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("Tunnel error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ((message.IndexOf("\"log_level\":\"error\"", StringComparison.OrdinalIgnoreCase) >= 0) &&
                     message.IndexOf("wireguard_read returned", StringComparison.OrdinalIgnoreCase) < 0);
        }
    }
}
