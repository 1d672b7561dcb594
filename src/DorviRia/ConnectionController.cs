using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelneVia.DorviRia
{
    /// <summary>
    /// Starts and stops the transport for MainPage. It keeps no state of its own: a new page gets
    /// a new controller, so everything is read from ConsoleRouteSettings, ConnectionSession and
    /// Protocol.
    /// </summary>
    internal sealed class ConnectionController
    {
        public ConnectionMode CurrentMode => ConsoleRouteSettings.IsEnabled ? ConnectionMode.Console : ConnectionMode.Normal;

        public bool IsActionActive()
        {
            return ConnectionSession.Snapshot().IsBusy;
        }

        public bool IsTransportActuallyRunning()
        {
            return Protocol.IsWiresockRunning || Protocol.IsWiresockSdkSessionActive();
        }

        public Task StopAllAsync()
        {
            return Protocol.DisconnectWiresockSdkAsync();
        }

        /// <summary>
        /// Each attempt starts the transport, waits up to verifyTimeoutMs for it to be ready, then
        /// needs it still verified at stableChecks checks retryDelayMs apart. A start that fails
        /// returns false at once, since Protocol.ConnectWiresockAsync has already retried, repaired and told
        /// the user. A start that came up but was not verified is disconnected, and the next
        /// attempt starts retryDelayMs later. Cancellation throws OperationCanceledException.
        /// </summary>
        public async Task<bool> StartVerifiedAsync(
            CancellationToken cancellationToken,
            int attempts,
            int verifyTimeoutMs,
            int retryDelayMs,
            int stableChecks)
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // Protocol.ConnectWiresockAsync reports cancellation as false, so it is checked here again.
                bool started = await Protocol.ConnectWiresockAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (!started)
                {
                    return false;
                }

                if (await WiresockSdkSession.WaitForTransportReadyAsync(TimeSpan.FromMilliseconds(verifyTimeoutMs), cancellationToken)
                    && await IsStableAsync(stableChecks, retryDelayMs, cancellationToken))
                {
                    return true;
                }

                App.LogWarning($"Connection attempt {attempt} of {attempts} was not verified");
                await StopAllAsync();
                if (attempt < attempts)
                {
                    await Task.Delay(retryDelayMs, cancellationToken);
                }
            }

            return false;
        }

        private static async Task<bool> IsStableAsync(int stableChecks, int retryDelayMs, CancellationToken cancellationToken)
        {
            for (int check = 0; check < stableChecks; check++)
            {
                if (check > 0)
                {
                    await Task.Delay(retryDelayMs, cancellationToken);
                }

                if (!Protocol.IsWiresockConnectionVerified())
                {
                    return false;
                }
            }

            return true;
        }
    }
}
