/*
 * Opens a session over the Bluetooth tunnel instead of the socket listener, and checks the
 * companion activation result and the terminal id that follows.
 */
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class BluetoothTunnelTests
    {
        /// <summary>
        /// The PCL bridge stand-in (stubs/PclBridge, built beside the tests) reports one companion.
        /// </summary>
        [Fact]
        public void OpenBringsUpTheCompanionThenTheTerminalConnects()
        {
            using (var session = new TerminalSession(settings: b => { b.SocketListener = 0; b.BluetoothTunnel = 1; }))
            {
                ActivateBTCompanionEventArgs activation = null;
                // The handler is attached before OpenReady, because the activation event fires
                // during the open.
                session.Baxi.OnActivateBTCompanion += (sender, args) => activation = args;
                session.OpenReady();
                Assert.True(activation.sucess);
                Assert.Equal("PCL-Companion-1", activation.resultData);
                Assert.Equal(TerminalSession.TerminalId, session.Baxi.TerminalID);
            }
        }
    }
}
