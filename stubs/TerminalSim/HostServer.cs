// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: the payment host. The library's HostSM relays the terminal's SEND_DATA 10 data
// here and the answer back; both ways a message is a two-byte big-endian length and the data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TerminalSim
{
    internal sealed class HostServer
    {
        private readonly int _requestedPort;
        private readonly long? _declinedAmount;
        private readonly Action<string> _log;
        private readonly List<Socket> _clients = new List<Socket>();
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        public HostServer(int port, long? declinedAmount, Action<string> log)
        {
            _requestedPort = port;
            _declinedAmount = declinedAmount;
            _log = log;
        }

        /// <summary>The port listened on (useful when 0 was asked for).</summary>
        public int Port { get; private set; }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Any, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "host accept" };
            _thread.Start();
            _log("host: listening on port " + Port);
        }

        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch (Exception) { }
            lock (_clients) foreach (Socket s in _clients) try { s.Close(); } catch (Exception) { }
            _thread?.Join(2000);
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                Socket s;
                try { s = _listener.AcceptSocket(); }
                catch (Exception) { break; }
                lock (_clients) _clients.Add(s);
                new Thread(() => Serve(s)) { IsBackground = true, Name = "host client" }.Start();
            }
        }

        private void Serve(Socket s)
        {
            _log("host: connection from " + s.RemoteEndPoint);
            try
            {
                s.ReceiveTimeout = 120000;
                while (_running)
                {
                    byte[] head = ReadExact(s, 2);
                    if (head == null) break;
                    byte[] body = ReadExact(s, (head[0] << 8) | head[1]);
                    if (body == null) break;
                    string request = Frames.Text(body);
                    _log("host: request " + request);
                    string answer = Answer(request, _declinedAmount);
                    _log("host: answer " + answer);
                    byte[] data = Frames.Bytes(answer);
                    s.Send(Frames.Concat(new[] { (byte)(data.Length >> 8), (byte)(data.Length & 0xFF) }, data));
                }
            }
            catch (Exception e) { if (_running) _log("host: " + e.Message); }
            lock (_clients) _clients.Remove(s);
            try { s.Close(); } catch (Exception) { }
            _log("host: connection closed");
        }

        private static byte[] ReadExact(Socket s, int count)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Receive(buf, got, count - got, SocketFlags.None);
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }

        /// <summary>
        /// Our request "REQ;tid=..;stan=..;type=..;amount=.." gets "RSP;" + the same fields +
        /// code (00 approved, 05 declined for the declined amount, 30 no amount), auth (from the
        /// request bytes) and text.
        /// </summary>
        public static string Answer(string request, long? declinedAmount)
        {
            Dictionary<string, string> fields = Frames.Fields(request);
            string echo = string.Join(";", new[] { "tid", "stan", "type", "amount" }.Select(k => k + "=" + fields.Get(k)));
            if (!long.TryParse(fields.Get("amount"), out long amount))
                return "RSP;" + echo + ";code=30;auth=;text=FORMAT ERROR";
            if (declinedAmount.HasValue && amount == declinedAmount.Value)
                return "RSP;" + echo + ";code=05;auth=;text=DECLINED";
            uint hash = 2166136261;
            foreach (byte b in Frames.Bytes(request)) hash = (hash ^ b) * 16777619;
            return "RSP;" + echo + ";code=00;auth=" + (hash % 1000000).ToString("000000") + ";text=APPROVED";
        }
    }
}
