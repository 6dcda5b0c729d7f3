// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: the public face (options, Start/Stop, commands, what was received) and the
// connection loop (connect to the library's socket listener, listen for its TcpIO, or a serial
// device).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TerminalSim
{
    public enum ConnectionMode { Connect, Listen, Serial }

    public sealed class SimulatorOptions
    {
        public string TerminalId = "12345678";
        public ConnectionMode Mode = ConnectionMode.Connect;
        /// <summary>Connect mode: the library's socket listener (SocketListenerPort, default 6001).</summary>
        public string ConnectHost = "127.0.0.1";
        public int ConnectPort = 6001;
        /// <summary>How long to keep trying to connect (each time the connection is lost); 0 = for ever.</summary>
        public int ConnectRetrySeconds = 30;
        /// <summary>Connect mode: send a zero-length keep-alive this often (TcpServerIO drops a silent terminal after LinkControlTimeout); 0 = never.</summary>
        public int KeepAliveSeconds = 2;
        /// <summary>Listen mode: the port the library's TcpIO connects to (MsgRouterPort, default 6000); 0 = any free port.</summary>
        public int ListenPort = 6000;
        /// <summary>Serial mode: the device, e.g. one end of "socat pty,raw,echo=0,link=/tmp/a pty,raw,echo=0,link=/tmp/b".</summary>
        public string SerialDevice;
        public int BaudRate = 57600;
        /// <summary>Run the payment host on this port (the library's HostPort); null = no host; 0 = any free port.</summary>
        public int? HostPort;
        /// <summary>The host declines a request for exactly this amount (minor units).</summary>
        public long? DeclinedAmount;
        /// <summary>Host timeout in seconds written into SEND_DATA 10 (the library's HostSM waits this long).</summary>
        public int HostTimeoutSeconds = 20;
        public string SoftwareVersion = "1.0.0";
        public string TerminalType = "TerminalSim";
        /// <summary>"ISO-8859-1" or "UTF-8": announced in the SRR "od" attributes and used for display and print text.</summary>
        public string Encoding = "ISO-8859-1";
        public int IssuerIdLength = 2;
        public int IssuerId = 3;
        public string CardPan = "4925000000000004";
        public string MerchantId = "SIMMERCHANT";
        public bool LogToConsole = true;
        /// <summary>Run the HTTPS stand-in of the management server (HttpsServer.cs) on this 127.0.0.1 port; null = none; 0 = any free port. Its .pfx: HttpsCertificate, null = HttpsServer.DefaultCertificatePath.</summary>
        public int? HttpsPort; public string HttpsCertificate;
    }

    /// <summary>
    /// The stand-in terminal (and, with HostPort, payment host). Start() and it connects, shakes
    /// hands and answers the library; Stop() ends everything. Usable in-process by tests.
    /// </summary>
    public sealed class Simulator : IDisposable
    {
        private readonly SimulatorOptions _options;
        private readonly Terminal _terminal;
        private readonly object _recordLock = new object();
        private readonly List<byte[]> _received = new List<byte[]>(), _sent = new List<byte[]>();
        private readonly List<string> _log = new List<string>();
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _stopping = new ManualResetEventSlim(false);
        private HostServer _host;
        private HttpsServer _https;
        private Thread _connectionThread;
        private TcpListener _listener;
        private LinkLayer _link;
        private volatile bool _running;

        public Simulator(SimulatorOptions options)
        {
            _options = options ?? new SimulatorOptions();
            _terminal = new Terminal(this, _options);
        }

        public SimulatorOptions Options => _options;

        /// <summary>Raised for every log line (on the thread that wrote it).</summary>
        public event Action<string> LogWritten;
        /// <summary>Raised for every frame payload received from the ECR (on the link thread).</summary>
        public event Action<byte[]> FrameReceived;

        public bool IsConnected { get { var l = _link; return l != null && !l.IsClosed; } }
        /// <summary>True once DAR / DEVICE_ATTRIBUTE / SRR_TLD / TERMINAL_READY are done on the current connection.</summary>
        public bool IsReady => _ready.IsSet;
        /// <summary>What the ECR's DEVICE_ATTRIBUTE frame said.</summary>
        public DeviceAttributes DeviceAttributes => _terminal.Attributes;
        /// <summary>The payment host's port (0 when there is none).</summary>
        public int HostPort => _host?.Port ?? 0;
        /// <summary>The HTTPS stand-in (null when there is none): Port, Requests, Stop/Start.</summary>
        public HttpsServer Https => _https;
        /// <summary>Listen mode: the port listened on.</summary>
        public int ListenPort { get; private set; }

        public void Start()
        {
            if (_running) return;
            if (_options.HttpsPort.HasValue) (_https = new HttpsServer(_options.HttpsPort.Value, _options.HttpsCertificate, Log)).Start();
            _running = true;
            _stopping.Reset();
            if (_options.HostPort.HasValue)
            {
                _host = new HostServer(_options.HostPort.Value, _options.DeclinedAmount, Log);
                _host.Start();
            }
            if (_options.Mode == ConnectionMode.Listen)
            {
                _listener = new TcpListener(IPAddress.Any, _options.ListenPort);
                _listener.Start();
                ListenPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                Log("terminal: listening for the library's TcpIO on port " + ListenPort);
            }
            _terminal.Start();
            _connectionThread = new Thread(ConnectionLoop) { IsBackground = true, Name = "connection" };
            _connectionThread.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            _stopping.Set();
            try { _listener?.Stop(); } catch (Exception) { }
            _link?.Dispose();
            _connectionThread?.Join(3000);
            _terminal.Stop();
            _host?.Stop();
            _https?.Stop();
            _ready.Reset();
            Log("simulator stopped");
        }

        public void Dispose() => Stop();

        // ---- commands (run on the terminal thread, after what it is doing) --------------------

        /// <summary>Sends a DISPLAY_TEXT; true when the ECR acknowledged it.</summary>
        public bool SendDisplayText(string text, int timeoutMs = 10000) => _terminal.Run(() => _terminal.CommandDisplay(text), timeoutMs);
        /// <summary>Sends a BARCODE text; true when the ECR answered it.</summary>
        public bool SendBarcode(string text, int timeoutMs = 10000) => _terminal.Run(() => _terminal.CommandBarcode(text), timeoutMs);
        /// <summary>Sends a terminal status TLD (SEND_DATA 1;) holding the reboot tag 1016.</summary>
        public bool SendRebootStatus(int timeoutMs = 10000) => _terminal.Run(_terminal.CommandReboot, timeoutMs);
        /// <summary>A management session through the ECR to https://host:port (TerminalMstms.cs): one answer per request.</summary>
        public IReadOnlyList<ManagementAnswer> RunManagementSession(string host, int port, IEnumerable<ManagementRequest> requests) => _terminal.RunManagementSession(host, port, requests);

        // ---- what happened -------------------------------------------------------------------

        /// <summary>Payloads received from the ECR, in order (command byte first, no link-layer bytes).</summary>
        public IReadOnlyList<byte[]> ReceivedFrames { get { lock (_recordLock) return _received.ToList(); } }
        /// <summary>Payloads sent to the ECR, in order.</summary>
        public IReadOnlyList<byte[]> SentFrames { get { lock (_recordLock) return _sent.ToList(); } }
        /// <summary>Every log line, including the host's ("host: ...").</summary>
        public IReadOnlyList<string> LogLines { get { lock (_recordLock) return _log.ToList(); } }

        /// <summary>Waits until a received payload matches (earlier ones count too).</summary>
        public bool WaitForReceived(Func<byte[], bool> match, int timeoutMs) => WaitFor(() => ReceivedFrames.Any(match), timeoutMs);
        /// <summary>Waits until a log line matches (earlier ones count too).</summary>
        public bool WaitForLog(Func<string, bool> match, int timeoutMs) => WaitFor(() => LogLines.Any(match), timeoutMs);

        private bool WaitFor(Func<bool> test, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_recordLock)
            {
                while (!test())
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return false;
                    Monitor.Wait(_recordLock, Math.Min(left, 200));
                }
                return true;
            }
        }

        internal void Log(string line)
        {
            lock (_recordLock) { _log.Add(line); Monitor.PulseAll(_recordLock); }
            if (_options.LogToConsole) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + line);
            LogWritten?.Invoke(line);
        }

        internal void RecordReceived(byte[] payload)
        {
            lock (_recordLock) { _received.Add(payload); Monitor.PulseAll(_recordLock); }
            FrameReceived?.Invoke(payload);
        }

        internal void RecordSent(byte[] payload) { lock (_recordLock) { _sent.Add(payload); Monitor.PulseAll(_recordLock); } }

        internal void SetReady(bool ready) { if (ready) { _ready.Set(); Log("terminal: ready"); } else _ready.Reset(); }

        // ---- connection ----------------------------------------------------------------------

        private void ConnectionLoop()
        {
            while (_running)
            {
                Transport transport = OpenTransport();
                if (transport == null) break;
                LinkLayer link = null;
                link = new LinkLayer(transport, payload => _terminal.OnFrame(link, payload), Log);
                _link = link;
                _terminal.Attach(link);
                link.Start();
                WaitHandle.WaitAny(new[] { link.ClosedHandle, _stopping.WaitHandle });
                _ready.Reset();
                _terminal.Detach(link);
                link.Dispose();
                Log("terminal: connection closed");
                if (_running && _options.Mode != ConnectionMode.Listen) _stopping.Wait(500);
            }
        }

        /// <summary>Opens the next connection to the ECR, or null when stopping or giving up.</summary>
        private Transport OpenTransport()
        {
            DateTime giveUp = DateTime.UtcNow.AddSeconds(_options.ConnectRetrySeconds);
            bool logged = false;
            while (_running)
            {
                try
                {
                    switch (_options.Mode)
                    {
                        case ConnectionMode.Listen:
                            Socket accepted = _listener.AcceptSocket();
                            Log("terminal: library connected from " + accepted.RemoteEndPoint);
                            return new TcpTransport(accepted, true, 0, Log);
                        case ConnectionMode.Serial:
                            var serial = new SerialTransport(_options.SerialDevice, _options.BaudRate, Log);
                            Log("terminal: opened " + _options.SerialDevice);
                            return serial;
                        default:
                            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            try { socket.Connect(_options.ConnectHost, _options.ConnectPort); }
                            catch (Exception) { socket.Close(); throw; }
                            Log($"terminal: connected to {_options.ConnectHost}:{_options.ConnectPort}");
                            return new TcpTransport(socket, false, _options.KeepAliveSeconds, Log);
                    }
                }
                catch (Exception e)
                {
                    if (!_running) return null;
                    if (!logged) { Log("terminal: cannot open the connection yet (" + e.Message + "), retrying"); logged = true; }
                    if (_options.ConnectRetrySeconds > 0 && DateTime.UtcNow > giveUp)
                    {
                        Log($"terminal: gave up connecting after {_options.ConnectRetrySeconds} s");
                        return null;
                    }
                    _stopping.Wait(_options.Mode == ConnectionMode.Serial ? 1000 : 250);
                }
            }
            return null;
        }
    }
}
