namespace MelneVia.DorviRia
{
    /// <summary>
    /// The one record of the connection for the whole process: its state, the mode of the last
    /// state change, whether a reconnect is under way and whether the transport runs. Every read
    /// and write holds the same lock, so a snapshot never mixes two updates.
    /// </summary>
    internal static class ConnectionSession
    {
        private static readonly object SyncRoot = new object();
        private static ConnectionState state;
        private static ConnectionMode mode;
        private static bool isReconnecting;
        private static bool isTransportRunning;

        public static bool IsConsoleMode => Snapshot().IsConsoleMode;

        public static bool IsDisconnected => Snapshot().State == ConnectionState.Disconnected;

        public static bool IsDisconnecting => Snapshot().State == ConnectionState.Disconnecting;

        public static bool IsConnecting => Snapshot().State == ConnectionState.Connecting;

        public static ConnectionSessionSnapshot Snapshot()
        {
            lock (SyncRoot)
            {
                return new ConnectionSessionSnapshot(state, mode, isTransportRunning);
            }
        }

        public static void SetConnecting(ConnectionMode connectionMode) => SetState(ConnectionState.Connecting, connectionMode);

        public static void SetConnected(ConnectionMode connectionMode) => SetState(ConnectionState.Connected, connectionMode);

        public static void SetDisconnecting(ConnectionMode connectionMode) => SetState(ConnectionState.Disconnecting, connectionMode);

        public static void SetDisconnected(ConnectionMode connectionMode) => SetState(ConnectionState.Disconnected, connectionMode);

        /// <summary>
        /// Leaves console mode as well as the connection, so the next state reads as a normal,
        /// idle session.
        /// </summary>
        public static void ResetToNormalDisconnected() => SetState(ConnectionState.Disconnected, ConnectionMode.Normal);

        /// <summary>
        /// Refuses while another reconnect, a connect or a disconnect is under way. On success
        /// further reconnects are refused until EndReconnect.
        /// </summary>
        public static bool TryBeginReconnect(ConnectionMode connectionMode)
        {
            lock (SyncRoot)
            {
                if (isReconnecting || state == ConnectionState.Connecting || state == ConnectionState.Disconnecting)
                {
                    return false;
                }

                isReconnecting = true;
                mode = connectionMode;
                return true;
            }
        }

        public static void EndReconnect()
        {
            lock (SyncRoot)
            {
                isReconnecting = false;
            }
        }

        public static void SetTransportRunning(bool isRunning)
        {
            lock (SyncRoot)
            {
                isTransportRunning = isRunning;
            }
        }

        private static void SetState(ConnectionState connectionState, ConnectionMode connectionMode)
        {
            lock (SyncRoot)
            {
                state = connectionState;
                mode = connectionMode;
            }
        }
    }

    /// <summary>
    /// The session as it stood at one moment. Busy covers connecting and disconnecting; a
    /// reconnect in progress is busy only while it is in one of those states.
    /// </summary>
    internal readonly struct ConnectionSessionSnapshot
    {
        public ConnectionSessionSnapshot(ConnectionState state, ConnectionMode mode, bool isTransportRunning)
        {
            State = state;
            IsConsoleMode = mode == ConnectionMode.Console;
            IsBusy = state == ConnectionState.Connecting || state == ConnectionState.Disconnecting;
            IsTransportRunning = isTransportRunning;
        }

        public ConnectionState State { get; }

        public bool IsConsoleMode { get; }

        public bool IsBusy { get; }

        public bool IsTransportRunning { get; }

        public bool IsConnected => State == ConnectionState.Connected;
    }
}
