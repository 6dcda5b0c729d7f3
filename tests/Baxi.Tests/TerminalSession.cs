using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FENSAREX.BAXI;
using TerminalSim;

namespace Baxi.Tests
{
    /// <summary>
    /// A BaxiCtrl as a till sets it up, with TerminalSim as the terminal and the payment host, all
    /// on 127.0.0.1. Every event the BaxiCtrl raises is recorded.
    /// </summary>
    internal sealed class TerminalSession : IDisposable
    {
        internal const string TerminalId = "87654321";
        internal readonly BaxiCtrl Baxi;
        internal readonly Simulator Sim;
        internal readonly string LogDir = Path.Combine(Path.GetTempPath(), "baxi-test-" + Guid.NewGuid().ToString("N"));
        internal readonly ConcurrentQueue<EventArgs> Events = new ConcurrentQueue<EventArgs>();

        internal TerminalSession(Action<SimulatorOptions> simulator = null, Action<BaxiCtrl> settings = null)
        {
            var options = new SimulatorOptions { TerminalId = TerminalId, ConnectPort = FreePort(), HostPort = 0, LogToConsole = false };
            simulator?.Invoke(options);
            Sim = new Simulator(options);
            Sim.Start();
            Baxi = new BaxiCtrl
            {
                LogFilePath = LogDir,
                VendorInfoExtended = "ECR;Test;1.0;ECR1;",
                HostIpAddress = "127.0.0.1",
                HostPort = Sim.HostPort,
                SocketListener = 1,
                SocketListenerPort = options.ConnectPort,
            };
            settings?.Invoke(Baxi);
            Baxi.OnDisplayText += (s, e) => Events.Enqueue(e);
            Baxi.OnPrintText += (s, e) => Events.Enqueue(e);
            Baxi.OnError += (s, e) => Events.Enqueue(e);
            Baxi.OnLocalMode += (s, e) => Events.Enqueue(e);
            Baxi.OnLastFinancialResult += (s, e) => Events.Enqueue(e);
            Baxi.OnStdRsp += (s, e) => Events.Enqueue(e);
            Baxi.OnTLDReceived += (s, e) => Events.Enqueue(e);
            Baxi.OnJsonReceived += (s, e) => Events.Enqueue(e);
            Baxi.OnTerminalReady += (s, e) => Events.Enqueue(e);
            Baxi.OnBarcodeReader += (s, e) => Events.Enqueue(e);
            Baxi.OnBankModeTransactionStatus += (s, e) => Events.Enqueue(e);
        }

        /// <summary>
        /// Opens and waits until the terminal has announced itself ready.
        /// </summary>
        internal void OpenReady()
        {
            if (Baxi.Open() != 1)
                throw new InvalidOperationException("Open refused: " + Baxi.MethodRejectCode);
            Wait<TerminalReadyEventArgs>();
        }

        /// <summary>
        /// The first recorded event of type T that matches, waiting up to 20 seconds for it.
        /// </summary>
        internal T Wait<T>(Func<T, bool> match = null) where T : EventArgs
        {
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < deadline)
            {
                T found = Events.OfType<T>().FirstOrDefault(e => match == null || match(e));
                if (found != null)
                    return found;
                Thread.Sleep(20);
            }
            throw new TimeoutException("no " + typeof(T).Name);
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Waits until a log file in dir that matches pattern holds text, looking every 100 ms.
        /// </summary>
        internal static bool LogHolds(string dir, string pattern, string text, int seconds)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(100))
            {
                if (Directory.Exists(dir) && Directory.GetFiles(dir, pattern).Any(f => ReadLog(f).Contains(text)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a log file and lets the log writer append meanwhile; a plain read would make its
        /// append fail and the line would be lost. Under Mono an append still fails while a read
        /// that began before the writer last closed the file is open, so LogHolds pauses between
        /// looks instead of reading in a tight loop.
        /// </summary>
        private static string ReadLog(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            Baxi.Close();
            Sim.Stop();
            try { Directory.Delete(LogDir, true); } catch (IOException) { }
        }
    }
}
