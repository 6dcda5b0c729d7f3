using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class BluetoothTunnelTests
    {
        private static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static bool ConnectsWithin(int port, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return client.Connected;
                    }
                }
                catch (SocketException)
                {
                    // The listener starts on a task after Open returns; try again shortly.
                    if (DateTime.UtcNow > deadline)
                        return false;
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void OpenBringsUpCompanionAndListenerThenCloses()
        {
            string logDir = Path.Combine(Path.GetTempPath(), "baxi-bt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logDir);
            int port = FreeLoopbackPort();
            var baxi = new BaxiCtrl
            {
                LogFilePath = logDir,
                VendorInfoExtended = "ECR;Demo;1.0;ECR1;",
                HostIpAddress = "127.0.0.1",
                SocketListener = 0,
                BluetoothTunnel = 1,
                SocketListenerPort = port,
            };
            ActivateBTCompanionEventArgs activation = null;
            int activations = 0;
            baxi.OnActivateBTCompanion += (sender, args) => { activation = args; activations++; };

            bool closed = false;
            try
            {
                int opened = baxi.Open();
                Assert.True(opened == 1, "Open returned " + opened + ", MethodRejectCode " + baxi.MethodRejectCode + ", event " + (activation == null ? "none" : activation.sucess + " " + activation.resultData));
                Assert.Equal(1, activations);
                Assert.True(activation.sucess, "OnActivateBTCompanion reported failure");
                Assert.Equal("PCL-Companion-1", activation.resultData);
                Assert.True(ConnectsWithin(port, TimeSpan.FromSeconds(10)), "nothing listens on 127.0.0.1:" + port);
                int closeResult = baxi.Close();
                closed = true;
                Assert.True(closeResult == 1, "Close returned " + closeResult + ", MethodRejectCode " + baxi.MethodRejectCode);
            }
            finally
            {
                // Leaves nothing running when an assertion above failed after a successful Open.
                if (!closed)
                    baxi.Close();
                try { Directory.Delete(logDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
