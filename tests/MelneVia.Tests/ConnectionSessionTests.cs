/*
 * Exercises the process-wide connection state through its static API: the reconnect guard opened
 * by TryBeginReconnect and released by EndReconnect, and the Set calls whose effect is read back
 * through Snapshot and the Is properties.
 */
using MelneVia.DorviRia;
using Xunit;

namespace MelneVia.Tests
{
    /// <summary>
    /// ConnectionSession is process-wide, so every case that touches it lives in this one class,
    /// whose tests xunit runs one at a time. Each case starts from a normal, idle session.
    /// </summary>
    public class ConnectionSessionTests
    {
        public ConnectionSessionTests()
        {
            // The guard is released before the reset, so a case that stopped mid-reconnect cannot
            // make the next case's first TryBeginReconnect return false.
            ConnectionSession.EndReconnect();
            ConnectionSession.ResetToNormalDisconnected();
        }

        [Fact]
        public void ReconnectIsRefusedWhileAnotherActionRunsAndAllowedAfterEndReconnect()
        {
            Assert.True(ConnectionSession.TryBeginReconnect(ConnectionMode.Console));
            // A second call while the first is still held is refused, so only one reconnect is
            // admitted at a time.
            Assert.False(ConnectionSession.TryBeginReconnect(ConnectionMode.Console));

            // A failed reconnect is disconnected before EndReconnect, and the console menu reads
            // that state as idle, not as still connecting.
            ConnectionSession.SetDisconnected(ConnectionMode.Console);
            var failed = ConnectionSession.Snapshot();
            Assert.False(failed.IsBusy);
            Assert.True(failed.IsConsoleMode);

            ConnectionSession.EndReconnect();
            // Once released, the guard accepts a new reconnect, even in a different mode.
            Assert.True(ConnectionSession.TryBeginReconnect(ConnectionMode.Normal));
            ConnectionSession.EndReconnect();

            ConnectionSession.SetConnecting(ConnectionMode.Normal);
            // Connecting and disconnecting both count as an action already running, so the guard
            // refuses while either holds.
            Assert.False(ConnectionSession.TryBeginReconnect(ConnectionMode.Normal));
            ConnectionSession.SetDisconnecting(ConnectionMode.Normal);
            Assert.False(ConnectionSession.TryBeginReconnect(ConnectionMode.Normal));

            ConnectionSession.SetConnected(ConnectionMode.Normal);
            // Connected is not busy, so a reconnect from a live connection is allowed; the guard
            // left open here is released by the next case's constructor.
            Assert.True(ConnectionSession.TryBeginReconnect(ConnectionMode.Normal));
        }

        [Fact]
        public void SnapshotFollowsTheSetCallsAndResetLeavesConsoleMode()
        {
            // Connecting reads as busy but not connected, and the mode follows the argument.
            ConnectionSession.SetConnecting(ConnectionMode.Console);
            var connecting = ConnectionSession.Snapshot();
            Assert.True(connecting.IsBusy);
            Assert.False(connecting.IsConnected);
            Assert.True(connecting.IsConsoleMode);
            Assert.True(ConnectionSession.IsConnecting);

            ConnectionSession.SetConnected(ConnectionMode.Console);
            var connected = ConnectionSession.Snapshot();
            Assert.False(connected.IsBusy);
            Assert.True(connected.IsConnected);
            Assert.True(ConnectionSession.IsConsoleMode);

            ConnectionSession.SetDisconnecting(ConnectionMode.Console);
            Assert.True(ConnectionSession.IsDisconnecting);
            Assert.True(ConnectionSession.Snapshot().IsBusy);

            // The reset returns both state and mode to normal and disconnected, whatever mode was
            // active.
            ConnectionSession.ResetToNormalDisconnected();
            Assert.True(ConnectionSession.IsDisconnected);
            Assert.False(ConnectionSession.IsConsoleMode);
            Assert.False(ConnectionSession.Snapshot().IsBusy);
        }
    }
}
