// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: the byte pipes to the ECR (TCP with a two-byte length prefix, or a serial device)
// and the link layer on top of them (DLE STX payload DLE ETX LRC, ACK/NAK/EOT).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;

namespace TerminalSim
{
    /// <summary>Byte pipe to the ECR. Each Write is one piece, as the library's SendMessage does.</summary>
    internal abstract class Transport : IDisposable
    {
        /// <summary>Called on the reader thread with each piece of received bytes.</summary>
        public Action<byte[]> BytesReceived;
        /// <summary>Called once when the pipe is gone (peer closed, read error or Dispose).</summary>
        public Action Closed;
        protected readonly Action<string> Log;
        private int _closed;
        private Thread _reader;

        protected Transport(Action<string> log) { Log = log; }

        public abstract void Write(byte[] bytes);
        protected abstract void ReadLoop();
        protected abstract void CloseCore();

        public void Start()
        {
            _reader = new Thread(() => { try { ReadLoop(); } catch (Exception) { } Dispose(); })
            { IsBackground = true, Name = GetType().Name + " reader" };
            _reader.Start();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { CloseCore(); } catch (Exception) { }
            Closed?.Invoke();
        }

        protected bool IsClosed => Volatile.Read(ref _closed) != 0;
    }

    /// <summary>
    /// TCP as TcpIO / TcpServerIO / TCP.cs frame it: every piece goes out behind a two-byte
    /// big-endian length; a zero length is a keep-alive.
    /// </summary>
    internal sealed class TcpTransport : Transport
    {
        private readonly Socket _socket;
        private readonly bool _answerKeepAlives;
        private readonly int _keepAliveMs;
        private readonly object _writeLock = new object();
        private Timer _keepAliveTimer;

        /// <param name="answerKeepAlives">true when we play the server (TcpServerIO answers 00 00 with 00 00)</param>
        /// <param name="keepAliveSeconds">send 00 00 this often (we play the client of TcpServerIO); 0 = never</param>
        public TcpTransport(Socket socket, bool answerKeepAlives, int keepAliveSeconds, Action<string> log) : base(log)
        {
            _socket = socket;
            _socket.NoDelay = true;
            _answerKeepAlives = answerKeepAlives;
            _keepAliveMs = keepAliveSeconds * 1000;
            if (_keepAliveMs > 0)
                _keepAliveTimer = new Timer(_ => WriteRaw(new byte[2]), null, _keepAliveMs, _keepAliveMs);
        }

        public override void Write(byte[] bytes)
        {
            var buf = new byte[bytes.Length + 2];
            buf[0] = (byte)(bytes.Length >> 8);
            buf[1] = (byte)(bytes.Length & 0xFF);
            Array.Copy(bytes, 0, buf, 2, bytes.Length);
            WriteRaw(buf);
        }

        private void WriteRaw(byte[] buf)
        {
            if (IsClosed) return;
            try { lock (_writeLock) _socket.Send(buf); }
            catch (Exception e) { Log("tcp: send failed: " + e.Message); Dispose(); }
        }

        protected override void ReadLoop()
        {
            while (!IsClosed)
            {
                byte[] head = ReadExact(2);
                if (head == null) break;
                int len = (head[0] << 8) | head[1];
                if (len == 0)
                {
                    if (_answerKeepAlives) WriteRaw(new byte[2]);
                    continue;
                }
                byte[] body = ReadExact(len);
                if (body == null) break;
                BytesReceived?.Invoke(body);
            }
        }

        private byte[] ReadExact(int count)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = _socket.Receive(buf, got, count - got, SocketFlags.None);
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }

        protected override void CloseCore()
        {
            _keepAliveTimer?.Dispose();
            try { _socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            _socket.Close();
        }
    }

    /// <summary>
    /// Serial device (e.g. one end of a socat pty pair): raw bytes, no length prefix. Opened as a
    /// SerialPort; where that fails (Mono refuses ptys) as a plain file after "stty raw -echo".
    /// </summary>
    internal sealed class SerialTransport : Transport
    {
        private readonly SerialPort _port;
        private readonly FileStream _file;

        public SerialTransport(string device, int baud, Action<string> log) : base(log)
        {
            try
            {
                _port = new SerialPort(device, baud, Parity.None, 8, StopBits.One) { ReadTimeout = 200, Handshake = Handshake.None };
                _port.Open();
            }
            catch (Exception e) when (!(e is FileNotFoundException) && File.Exists(device))
            {
                _port = null;
                Log("serial: " + e.Message + "; opening " + device + " as a file");
                try
                {
                    using (var stty = Process.Start(new ProcessStartInfo("stty", $"-F {device} raw -echo {baud}") { UseShellExecute = false }))
                        stty.WaitForExit(3000);
                }
                catch (Exception) { }
                _file = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
        }

        public override void Write(byte[] bytes)
        {
            if (IsClosed) return;
            try
            {
                if (_port != null) _port.Write(bytes, 0, bytes.Length);
                else { _file.Write(bytes, 0, bytes.Length); _file.Flush(); }
            }
            catch (Exception e) { Log("serial: write failed: " + e.Message); Dispose(); }
        }

        protected override void ReadLoop()
        {
            var buf = new byte[1024];
            while (!IsClosed)
            {
                int n;
                try { n = _port != null ? _port.Read(buf, 0, buf.Length) : _file.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                if (n <= 0) { if (_file != null) break; continue; }
                var piece = new byte[n];
                Array.Copy(buf, piece, n);
                BytesReceived?.Invoke(piece);
            }
        }

        protected override void CloseCore()
        {
            _port?.Close();
            _file?.Dispose();
        }
    }

    /// <summary>
    /// The link layer of DFS13LinkLayerRs232SM, from the other end. Sending: DLE STX, payload with
    /// every DLE doubled, DLE ETX, LRC (XOR of the payload bytes, DLE and ETX); wait T1 for ACK,
    /// resend on NAK or timeout (5 sends in all), EOT after the ACK. Receiving: check the LRC,
    /// answer ACK or NAK, then wait T4 for the EOT (a missing EOT still delivers the frame).
    /// One thread owns the state, so sends wait while a frame is coming in.
    /// </summary>
    internal sealed class LinkLayer : IDisposable
    {
        public const byte DLE = 0x10, STX = 0x02, ETX = 0x03, EOT = 0x04, ACK = 0x06, NAK = 0x15;
        private const int T1 = 1000, T2 = 1000, T4 = 2000, MaxResends = 4, MaxFrame = 65536;

        private enum State { Idle, WaitStx, Receiving, Checksum, WaitEot, WaitAck }

        private sealed class Outgoing
        {
            public byte[] Payload;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public bool Ok;
        }

        private static readonly object ClosedToken = new object(), StopToken = new object();

        private readonly Transport _transport;
        private readonly Action<byte[]> _frameReceived;
        private readonly Action<string> _log;
        private readonly BlockingCollection<object> _events = new BlockingCollection<object>();
        private readonly Queue<Outgoing> _sendQueue = new Queue<Outgoing>();
        private readonly List<byte> _frame = new List<byte>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim(false);
        private Thread _thread;
        private State _state = State.Idle;
        private long _deadline = -1;   // _clock ms, -1 = none
        private int _timeout = -1;
        private int _resends;
        private byte _lrc, _prev;

        public LinkLayer(Transport transport, Action<byte[]> frameReceived, Action<string> log)
        {
            _transport = transport;
            _frameReceived = frameReceived;
            _log = log;
            transport.BytesReceived = bytes => Post(bytes);
            transport.Closed = () => Post(ClosedToken);
        }

        /// <summary>Set when the transport is gone.</summary>
        public WaitHandle ClosedHandle => _closed.WaitHandle;
        public bool IsClosed => _closed.IsSet;

        public void Start()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "link layer" };
            _thread.Start();
            _transport.Start();
        }

        /// <summary>Sends one frame; true once the ECR has ACKed it. Blocks the caller.</summary>
        public bool Send(byte[] payload, int timeoutMs = 15000)
        {
            if (IsClosed) return false;
            var o = new Outgoing { Payload = payload };
            if (!Post(o)) return false;
            return o.Done.Wait(timeoutMs) && o.Ok;
        }

        private bool Post(object ev)
        {
            try { _events.Add(ev); return true; } catch (InvalidOperationException) { return false; }
        }

        public void Dispose()
        {
            _transport.Dispose();
            Post(StopToken);
            if (_thread != null && Thread.CurrentThread != _thread) _thread.Join(2000);
        }

        private void Loop()
        {
            while (true)
            {
                int wait = _deadline < 0 ? Timeout.Infinite : (int)Math.Max(0, _deadline - _clock.ElapsedMilliseconds);
                if (!_events.TryTake(out object ev, wait))
                {
                    OnTimeout();
                    continue;
                }
                if (ev == StopToken || ev == ClosedToken)
                {
                    _closed.Set();
                    while (_sendQueue.Count > 0) Complete(_sendQueue.Dequeue(), false);
                    _events.CompleteAdding();
                    while (_events.TryTake(out object rest)) if (rest is Outgoing o) Complete(o, false);
                    return;
                }
                if (ev is Outgoing outgoing)
                {
                    _sendQueue.Enqueue(outgoing);
                    if (_state == State.Idle) SendHead();
                    continue;
                }
                // bytes: like the library, any received piece restarts the running timeout
                if (_timeout >= 0) _deadline = _clock.ElapsedMilliseconds + _timeout;
                foreach (byte b in (byte[])ev)
                {
                    OnByte(b);
                    _prev = (b == DLE && _prev == DLE) ? (byte)0x99 : b;   // a DLE DLE pair must not pair on
                }
            }
        }

        private void OnByte(byte b)
        {
            switch (_state)
            {
                case State.Idle:
                    if (b == DLE) Change(State.WaitStx);
                    break;
                case State.WaitStx:
                    if (b == STX) { StartFrame(); Change(State.Receiving); }
                    else Change(State.Idle);
                    break;
                case State.Receiving:
                    if (b == DLE && _prev != DLE) { }                 // escape, or start of DLE ETX
                    else if (b == ETX && _prev == DLE) { _lrc ^= DLE; _lrc ^= ETX; Change(State.Checksum); }
                    else if (b == STX && _prev == DLE) StartFrame();  // restart
                    else
                    {
                        _frame.Add(b);
                        _lrc ^= b;
                        if (_frame.Count > MaxFrame) { _log("link: frame too long, dropped"); Change(State.Idle); }
                    }
                    break;
                case State.Checksum:
                    if (b == _lrc) { Control(ACK); Change(State.WaitEot); }
                    else { _log($"link: bad LRC {b:X2}, expected {_lrc:X2}: NAK"); Control(NAK); Change(State.Idle); }
                    break;
                case State.WaitEot:
                    if (b != EOT) _log($"link: {b:X2} instead of EOT");
                    Deliver();
                    Change(b == DLE ? State.WaitStx : State.Idle);
                    break;
                case State.WaitAck:
                    if (b == ACK) { Control(EOT); Complete(_sendQueue.Dequeue(), true); Change(State.Idle); }
                    else if (b == NAK) Resend();
                    else if (b == DLE)
                    {
                        // Both ends started a frame at once: take theirs, then send ours again.
                        _log("link: collision, receiving the ECR's frame first");
                        Change(State.WaitStx);
                    }
                    break;
            }
        }

        private void OnTimeout()
        {
            switch (_state)
            {
                case State.WaitEot: Deliver(); Change(State.Idle); break;
                case State.WaitAck: Resend(); break;
                default: Change(State.Idle); break;
            }
        }

        private void Resend()
        {
            if (_resends < MaxResends)
            {
                _resends++;
                WriteHead();
                _deadline = _clock.ElapsedMilliseconds + T1;
            }
            else
            {
                _log("link: no ACK after " + (MaxResends + 1) + " sends, frame dropped");
                Complete(_sendQueue.Dequeue(), false);
                Change(State.Idle);
            }
        }

        private void Change(State s)
        {
            _state = s;
            switch (s)
            {
                case State.Idle: _timeout = -1; break;
                case State.WaitStx: _timeout = T1; break;
                case State.Receiving:
                case State.Checksum: _timeout = T2; break;
                case State.WaitEot: _timeout = T4; break;
                case State.WaitAck: _timeout = T1; break;
            }
            _deadline = _timeout < 0 ? -1 : _clock.ElapsedMilliseconds + _timeout;
            if (s == State.Idle && _sendQueue.Count > 0) SendHead();
        }

        /// <summary>Starts (or, after a collision, restarts) sending the head of the queue.</summary>
        private void SendHead()
        {
            _resends = 0;
            WriteHead();
            Change(State.WaitAck);
        }

        private void WriteHead() => _transport.Write(BuildFrame(_sendQueue.Peek().Payload));

        private void StartFrame() { _frame.Clear(); _lrc = 0; }

        private void Deliver()
        {
            byte[] payload = _frame.ToArray();
            _frame.Clear();
            if (payload.Length == 0) return;
            try { _frameReceived(payload); } catch (Exception e) { _log("link: frame handler failed: " + e.Message); }
        }

        private void Control(byte b) => _transport.Write(new[] { b });

        private static void Complete(Outgoing o, bool ok) { o.Ok = ok; o.Done.Set(); }

        /// <summary>DLE STX, payload with each DLE doubled, DLE ETX, LRC.</summary>
        public static byte[] BuildFrame(byte[] payload)
        {
            var f = new List<byte>(payload.Length + 8) { DLE, STX };
            byte lrc = 0;
            foreach (byte b in payload)
            {
                f.Add(b);
                if (b == DLE) f.Add(DLE);
                lrc ^= b;
            }
            f.Add(DLE);
            f.Add(ETX);
            f.Add((byte)(lrc ^ DLE ^ ETX));
            return f.ToArray();
        }
    }
}
