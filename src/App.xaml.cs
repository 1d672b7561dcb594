/*
 * Enforces a single running instance, sets up the tray icon and presence service, coordinates
 * shutdown, and writes a throttled log file. Startup either hands off to the update command
 * handler or claims a named global mutex. A second launch signals a named event that the first
 * instance waits on to bring its window forward, then shows a one-time dialog and exits.
 * ShutdownApplicationAsync hides windows, disconnects the tunnel session within a two-second bound
 * and then shuts the dispatcher down, while OnExit disconnects synchronously only if that path
 * never ran. Every log helper funnels into WriteLog, which suppresses repeats and keeps a
 * size-capped file with a temp-directory fallback.
 */
using MelneVia.Page;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelneVia.DorviRia;

namespace MelneVia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Taken from the application resources and left null if creation failed, so every use is
        /// null-conditional.
        /// </summary>
        private H.NotifyIcon.TaskbarIcon? notifyIcon;
        /// <summary>
        /// A 0 or 1 flag that ShutdownApplicationAsync sets atomically; OnExit reads it to skip a
        /// second disconnect when the async path already ran.
        /// </summary>
        private static int shutdownRequested;
        /// <summary>
        /// True only when this process created the app mutex, so OnExit releases only a mutex it
        /// owns.
        /// </summary>
        private bool ownsSingleInstanceMutex;
        private readonly DiscordPresenceService discordPresenceService = new DiscordPresenceService();
        /// <summary>
        /// Maps a level|message|top-frame key to when it was last written; it is guarded by
        /// _logLock and pruned of entries older than one hour.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastLoggedErrors = new Dictionary<string, DateTime>();
        private static readonly object _logLock = new object();
        /// <summary>
        /// An identical log key is suppressed if it was written less than ten minutes ago.
        /// </summary>
        private static readonly TimeSpan _minLogInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Upper bound on how long shutdown waits for the disconnect before moving on.
        /// </summary>
        private static readonly TimeSpan ShutdownCleanupTimeout = TimeSpan.FromSeconds(2);

        public Mutex? Mutex { get; private set; }

        /// <summary>
        /// Awaits a task that its caller discarded, so a failure is logged instead of going
        /// unobserved. Cancellation is logged as an ignored warning and other exceptions as errors;
        /// a null task does nothing.
        /// </summary>
        public static async Task SafeFireAndForget(Task task, string context)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                LogIgnoredException(context + " canceled", ex);
            }
            catch (Exception ex)
            {
                LogError(context, ex);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {

            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls |
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;

                // When an apply-update command is handled here, startup ends before the mutex is
                // claimed and before any UI or tray is created.
                if (UpdateInstallerService.TryHandleApplyUpdateCommand(e.Args))
                {
                    return;
                }

                // Initial ownership is requested atomically; createdNew is false when another
                // process already holds the name, which marks this as a duplicate launch.
                Mutex = new Mutex(true, SingleInstancePrimitives.AppMutexName, out bool createdNew);
                ownsSingleInstanceMutex = createdNew;
                if (!createdNew)
                {
                    HandleDuplicateLaunchAndExit();
                    return;
                }
                // Only the primary instance reaches here. Adapter naming runs on the thread pool
                // so startup does not wait for it.
                WiresockSdkSession.TryResetNetworkLock();
                _ = Task.Run(WiresockVirtualAdapterNaming.TryApply);
                base.OnStartup(e);

                // Listener for duplicate launches: each Set on the auto-reset event releases one
                // WaitOne, and the window work is marshalled onto the dispatcher because WPF
                // windows belong to the UI thread.
                _ = Task.Run(() =>
                {
                    using var ev = new EventWaitHandle(false, EventResetMode.AutoReset, SingleInstancePrimitives.ActivateEventName);
                    while (true)
                    {
                        ev.WaitOne();
                        _ = Dispatcher.BeginInvoke(new Action(BringToFrontOrNotifyFromTray));
                    }
                });

                // Tray failures are caught inside, so the presence service still starts.
                InitializeNotifyIconSafely();
                discordPresenceService.Start();
            }
            catch (Exception ex)
            {
                // Any startup failure is logged rather than rethrown, so the app keeps whatever
                // state it reached.
                LogErrorToFile(ex);
            }
        }

        private void InitializeNotifyIconSafely()
        {
            try
            {
                // The as-cast leaves notifyIcon null if the resource has another type; a missing
                // key makes FindResource throw, which is caught below.
                notifyIcon = FindResource("NotifyIcon") as H.NotifyIcon.TaskbarIcon;
                notifyIcon?.ForceCreate(false);
            }
            catch (Exception ex)
            {
                LogWarning("Tray icon init failed", ex);
                notifyIcon = null;
            }
        }

        public void UpdateDiscordPresence(string? details = null, string? state = null)
        {
            discordPresenceService.Update(details, state);
        }

        public bool IsDiscordRichPresenceEnabled
        {
            get { return discordPresenceService.IsEnabled; }
        }

        public void SetDiscordRichPresenceEnabled(bool enabled)
        {
            discordPresenceService.SetEnabled(enabled);
        }

        /// <summary>
        /// Only the first caller gets past the Interlocked exchange; later calls return at once,
        /// even while the first is still running.
        /// </summary>
        public static async Task ShutdownApplicationAsync()
        {
            if (Interlocked.Exchange(ref shutdownRequested, 1) == 1)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            var app = Current;
            // Windows are hidden only while the dispatcher is alive; otherwise cleanup runs
            // without touching the UI.
            if (app?.Dispatcher != null && !app.Dispatcher.HasShutdownStarted && !app.Dispatcher.HasShutdownFinished)
            {
                static void HideWindowsOnDispatcher()
                {
                    foreach (var window in Current.Windows.OfType<Window>().ToList())
                    {
                        window.Hide();
                    }
                }

                // Hide windows so the app looks quit, but keep the dispatcher usable until cleanup finishes.
                if (app.Dispatcher.CheckAccess())
                {
                    HideWindowsOnDispatcher();
                }
                else
                {
                    await app.Dispatcher.InvokeAsync(HideWindowsOnDispatcher);
                }
            }

            try
            {
                // Disconnect is attempted if either the session snapshot reports a running
                // transport or the SDK session is still active.
                var shouldDisconnect =
                    ConnectionSession.Snapshot().IsTransportRunning ||
                    Protocol.IsWiresockSdkSessionActive();
                if (shouldDisconnect)
                {
                    var disconnectTask = Protocol.DisconnectWiresockSdkAsync();
                    // Races the disconnect against a two-second delay. If the disconnect needs
                    // five seconds, the delay wins at about two seconds and shutdown proceeds.
                    var completed = await Task.WhenAny(disconnectTask, Task.Delay(ShutdownCleanupTimeout)).ConfigureAwait(false);
                    if (completed == disconnectTask)
                    {
                        // Awaiting the finished task rethrows any failure into the catch below.
                        await disconnectTask.ConfigureAwait(false);
                    }
                    else
                    {
                        // The still-running disconnect stays observed so a later failure is
                        // logged, though the process may exit before it completes.
                        _ = SafeFireAndForget(disconnectTask, "WireSock cleanup completed after app shutdown timeout");
                        LogWarning($"App shutdown cleanup timed out after {ShutdownCleanupTimeout.TotalSeconds:0} seconds; continuing shutdown");
                    }
                }
            }
            catch (Exception ex)
            {
                LogIgnoredException("Failed to disconnect WireSock before shutdown", ex);
            }

            LogInfo($"App shutdown cleanup finished in {stopwatch.ElapsedMilliseconds} ms");
            // If the dispatcher began shutting down in the meantime, Shutdown is not called a
            // second time.
            if (app?.Dispatcher == null || app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (app.Dispatcher.CheckAccess())
            {
                app.Shutdown();
                return;
            }

            // Application.Shutdown must run on the dispatcher thread, so callers on other threads
            // marshal it there.
            await app.Dispatcher.InvokeAsync(app.Shutdown);
        }

        /// <summary>
        /// Prefers a visible window, then any window, makes it MainWindow, shows and un-minimizes
        /// it if needed, and activates it; with no windows it does nothing.
        /// </summary>
        private void BringToFrontOrNotifyFromTray()
        {
            // Use the visible window if there is one; otherwise the first window.
            var basewindow =
                Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible)
                ?? Current.Windows.OfType<Window>().FirstOrDefault();
            if (basewindow == null)
            {
                return;
            }
            Current.MainWindow = basewindow;
            if (!basewindow.IsVisible)
            {
                basewindow.Show();
            }
            if (basewindow.WindowState == WindowState.Minimized)
            {
                basewindow.WindowState = WindowState.Normal;
            }
            basewindow.Activate();
            // Switching Topmost on and straight off raises the window above others without leaving
            // it pinned on top.
            basewindow.Topmost = true;
            basewindow.Topmost = false;
            basewindow.Focus();
        }

        private void NotifyIcon_TrayLeftMouseUp(object sender, RoutedEventArgs e)
        {
            BringToFrontOrNotifyFromTray();
        }

        private void NotifyIconExit_Click(object sender, RoutedEventArgs e)
        {
            _ = SafeFireAndForget(ShutdownApplicationAsync(), "Failed to shut down from tray");
        }

        /// <summary>
        /// Runs in a process that lost the app mutex. It wakes the first instance, shows a notice
        /// unless another duplicate already holds the dialog mutex, then exits with code 0.
        /// </summary>
        private void HandleDuplicateLaunchAndExit()
        {
            try
            {
                // OpenExisting throws if the first instance has not created the event yet; that
                // case is only logged.
                using var activate = EventWaitHandle.OpenExisting(SingleInstancePrimitives.ActivateEventName);
                activate.Set();
            }
            catch (Exception ex)
            {
                LogIgnoredException("Failed to signal existing DorviRia instance", ex);
            }

            Mutex? dialogMutex = null;
            var ownsDialogMutex = false;
            try
            {
                dialogMutex = new Mutex(false, SingleInstancePrimitives.DialogMutexName, out _);
                // WaitOne(0) tries to take the mutex without blocking, so when several duplicates
                // start together only one shows the dialog.
                ownsDialogMutex = dialogMutex.WaitOne(0);
            }
            catch (Exception ex)
            {
                LogIgnoredException("Failed to acquire duplicate-launch dialog mutex", ex);
            }

            if (ownsDialogMutex)
            {
                try
                {
                    var popUp = new PopUp
                    {
                        TitleText = "برنامه در حال حاضر باز است",
                        BodyText = "برنامه توربو پینگ در قسمت Tray ویندوز (کنار ساعت ویندوز) باز است.",
                        OkText = "متوجه شدم",
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Topmost = true,
                        Style = (Style)Current.Resources["ErrorDialogWindowStyle"]
                    };
                    popUp.ShowDialog();
                }
                catch (Exception ex)
                {
                    LogIgnoredException("Failed to show duplicate-launch dialog", ex);
                }
                finally
                {
                    try
                    {
                        // Runs on the thread that acquired the mutex, which ReleaseMutex requires.
                        dialogMutex?.ReleaseMutex();
                    }
                    catch (Exception ex)
                    {
                        LogIgnoredException("Failed to release duplicate-launch dialog mutex", ex);
                    }
                    dialogMutex?.Dispose();
                }
            }

            foreach (var window in Current.Windows.OfType<Window>().ToList())
            {
                window.Close();
            }

            Shutdown(0);
        }

        public static void LogInfo(string message)
        {
            WriteLog("INFO", message, null);
        }

        public static void LogWarning(string message)
        {
            WriteLog("WARNING", message, null);
        }

        public static void LogWarning(string message, Exception ex)
        {
            WriteLog("WARNING", FormatContextMessage(message, ex), ex);
        }

        public static void LogError(string message, Exception? ex = null)
        {
            WriteLog("ERROR", FormatContextMessage(message, ex), ex);
        }

        public static void LogIgnoredException(string context, Exception ex)
        {
            WriteLog("WARNING", FormatContextMessage(context, ex), ex);
        }

        /// <summary>
        /// Logs the bare exception message with no context prefix; a null exception is logged as
        /// Unknown error.
        /// </summary>
        public static void LogErrorToFile(Exception ex)
        {
            if (ex == null)
            {
                WriteLog("ERROR", "Unknown error", null);
                return;
            }

            WriteLog("ERROR", ex.Message, ex);
        }

        /// <summary>
        /// With ('Tray icon init failed', ex whose message is 'X') this returns 'Tray icon init
        /// failed: X'. Without an exception, a null message becomes Unknown error; a blank message
        /// yields only the exception text.
        /// </summary>
        private static string FormatContextMessage(string message, Exception? ex)
        {
            if (ex == null)
            {
                return message ?? "Unknown error";
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return ex.Message;
            }

            return message + ": " + ex.Message;
        }

        /// <summary>
        /// Every failure is swallowed so logging cannot throw into its callers. The suppression key
        /// joins the level, the trimmed message and, when there is one, the first stack-trace line,
        /// so the same message thrown from different places is throttled separately.
        /// </summary>
        private static void WriteLog(string level, string message, Exception? ex)
        {
            var logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");

            try
            {
                var now = DateTime.Now;
                var safeLevel = string.IsNullOrWhiteSpace(level) ? "INFO" : level.Trim().ToUpperInvariant();
                var safeMessage = string.IsNullOrWhiteSpace(message) ? "No message" : message.Trim();
                var exceptionText = ex?.ToString();
                var stackText = ex?.StackTrace;

                var errorKey = $"{safeLevel}|{safeMessage}";
                if (!string.IsNullOrWhiteSpace(stackText))
                {
                    var topFrame = stackText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (topFrame != null)
                    {
                        errorKey += "|" + topFrame.Trim();
                    }
                }

                var builder = new StringBuilder();
                builder.Append('[').Append(now.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ")
                    .Append('[').Append(safeLevel).Append("] ")
                    .Append(safeMessage)
                    .Append(Environment.NewLine);

                if (!string.IsNullOrWhiteSpace(exceptionText))
                {
                    builder.Append(exceptionText).Append(Environment.NewLine);
                }

                var logContent = builder.ToString();

                // The throttle check, pruning, trimming and appending all run under one lock, so
                // concurrent writers in this process cannot interleave entries or race the trim.
                lock (_logLock)
                {
                    if (_lastLoggedErrors.TryGetValue(errorKey, out DateTime lastTime))
                    {
                        // A key first written at 12:00 is dropped at 12:09 and written again from
                        // 12:10 on, since exactly ten minutes is not less than the interval.
                        if (now - lastTime < _minLogInterval)
                        {
                            return;
                        }
                    }

                    // The time is recorded before the write, so a failed write still starts the
                    // suppression window.
                    _lastLoggedErrors[errorKey] = now;

                    // Entries older than an hour are already past the ten-minute window; removing
                    // them on each write keeps the dictionary bounded.
                    var keysToRemove = _lastLoggedErrors
                        .Where(kvp => now - kvp.Value > TimeSpan.FromHours(1))
                        .Select(kvp => kvp.Key)
                        .ToList();

                    foreach (var key in keysToRemove)
                    {
                        _lastLoggedErrors.Remove(key);
                    }

                    // Size-bounded rolling log in the app directory.
                    TryTrimLogFile(logFilePath, 5 * 1024 * 1024, now); // 5 MB

                    // If the app-directory file cannot be opened, for example because it is locked
                    // or read-only, the entry goes to a temp-directory file behind a warning
                    // carrying the primary error; a failure there is dropped.
                    if (!TryAppendLog(logFilePath, logContent, out var primaryError))
                    {
                        var fallbackLogFilePath = Path.Combine(Path.GetTempPath(), "DorviRia.log");
                        var fallbackContent =
                            $"[{now:yyyy-MM-dd HH:mm:ss}] [WARNING] Primary log file is locked or unavailable: {primaryError?.Message}{Environment.NewLine}" +
                            logContent;

                        TryAppendLog(fallbackLogFilePath, fallbackContent, out _);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the directory if needed and appends the content as UTF-8, reporting failure
        /// through the out parameter instead of throwing. The share flags let other handles keep
        /// reading, writing or deleting the file.
        /// </summary>
        private static bool TryAppendLog(string path, string content, out Exception? error)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var writer = new StreamWriter(fileStream, Encoding.UTF8);
                writer.Write(content);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Once the file reaches the limit, rewrites it in place as a truncation header followed by
        /// the last 500 newline-separated pieces; a missing or smaller file is left untouched. A
        /// file split into 40,000 pieces keeps pieces 39,501 to 40,000.
        /// </summary>
        private static void TryTrimLogFile(string logFilePath, long maxLogSizeBytes, DateTime now)
        {
            try
            {
                if (!File.Exists(logFilePath))
                {
                    return;
                }

                using (var fileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fileStream.Length < maxLogSizeBytes)
                    {
                        return;
                    }

                    fileStream.Position = 0;

                    string allContent;
                    // leaveOpen keeps the stream usable for the rewrite that follows on the same
                    // handle.
                    using (var reader = new StreamReader(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true))
                    {
                        allContent = reader.ReadToEnd();
                    }

                    var lines = allContent.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    var linesToKeep = Math.Min(500, lines.Length);
                    var trimmedContent =
                        $"[{now:yyyy-MM-dd HH:mm:ss}] [INFO] === Log truncated (exceeded 5MB) ==={Environment.NewLine}" +
                        string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - linesToKeep)));

                    // Truncating to zero and rewinding first stops bytes of the old content from
                    // lingering past the new end.
                    fileStream.SetLength(0);
                    fileStream.Position = 0;

                    using var writer = new StreamWriter(fileStream, Encoding.UTF8, bufferSize: 4096, leaveOpen: true);
                    writer.Write(trimmedContent);
                    writer.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Covers exits that skipped ShutdownApplicationAsync by disconnecting synchronously here,
        /// then releases the presence service, the mutex and the tray icon.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (Volatile.Read(ref shutdownRequested) == 0)
                {
                    var session = ConnectionSession.Snapshot();
                    if (session.IsTransportRunning || Protocol.IsWiresockSdkSessionActive())
                    {
                        // Blocks the exit until the disconnect finishes; unlike the async shutdown
                        // path, there is no timeout here.
                        Protocol.DisconnectWiresockSdkAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                LogIgnoredException("Failed to disconnect WireSock during app exit", ex);
            }

            discordPresenceService.Dispose();
            // ReleaseMutex throws for a thread that does not own the mutex, so only the instance
            // that created it releases it before closing.
            if (ownsSingleInstanceMutex)
            {
                Mutex?.ReleaseMutex();
            }
            Mutex?.Close();
            notifyIcon?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Names shared between processes; the Global prefix puts them in the global kernel
        /// namespace so instances in other sessions see them as well.
        /// </summary>
        public static class SingleInstancePrimitives
        {
            public const string AppMutexName = "Global\\DorviRiaMutex";
            public const string DialogMutexName = "Global\\DorviRiaDialogMutex";
            public const string ActivateEventName = "Global\\DorviRiaActivate";
        }
    }
}
