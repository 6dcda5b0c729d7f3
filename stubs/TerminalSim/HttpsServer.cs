// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: a stand-in for the terminal management server that the library's HostMSTMS sends
// the terminal's HTTP requests to. HTTPS (SslStream over TcpListener) on 127.0.0.1 only, one
// request per connection, answers computed from the request:
//   GET PATH   -> 200, text/plain: PATH + "\n" repeated and cut to the size=N of the query
//                 (once when there is none)
//   POST PATH  -> 200, text/plain: "length=N;sha256=HEX" of the request body
//   other      -> 405
// A path with "nolength" in it is answered without Content-Length (the body ends at the close).
// The certificate (a .pfx without password) comes from make-cert.sh, which also makes this
// machine trust it, so the library's certificate checks stay on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace TerminalSim
{
    public sealed class HttpsServer : IDisposable
    {
        private readonly int _requestedPort;
        private readonly string _certificatePath;
        private readonly Action<string> _log;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<string> _requests = new List<string>();
        private X509Certificate2 _certificate;
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        /// <param name="port">port on 127.0.0.1; 0 = any free port</param>
        /// <param name="certificatePath">the .pfx; null = <see cref="DefaultCertificatePath"/></param>
        public HttpsServer(int port, string certificatePath, Action<string> log)
        {
            _requestedPort = port;
            _certificatePath = string.IsNullOrEmpty(certificatePath) ? DefaultCertificatePath : certificatePath;
            _log = log ?? (_ => { });
        }

        /// <summary>$TERMINALSIM_PFX, else terminalsim.pfx in $TERMINALSIM_CERT_DIR or ~/.terminalsim (as make-cert.sh writes it).</summary>
        public static string DefaultCertificatePath =>
            Environment.GetEnvironmentVariable("TERMINALSIM_PFX") is string pfx && pfx.Length > 0 ? pfx
            : Path.Combine(Environment.GetEnvironmentVariable("TERMINALSIM_CERT_DIR") is string dir && dir.Length > 0 ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".terminalsim"), "terminalsim.pfx");

        public const string MissingCertificateHint = "run stubs/TerminalSim/make-cert.sh (it makes the certificate and adds it to this machine's trust stores)";

        public string CertificatePath => _certificatePath;
        /// <summary>The port listened on (useful when 0 was asked for).</summary>
        public int Port { get; private set; }
        public bool IsRunning => _running;
        /// <summary>"METHOD PATH LENGTH" of every request answered, in order.</summary>
        public IReadOnlyList<string> Requests { get { lock (_requests) return _requests.ToList(); } }

        public void Start()
        {
            if (_running) return;
            if (!File.Exists(_certificatePath))
                throw new FileNotFoundException("HTTPS stand-in: no certificate at " + _certificatePath + "; " + MissingCertificateHint, _certificatePath);
            if (_certificate == null) _certificate = new X509Certificate2(_certificatePath, "", X509KeyStorageFlags.Exportable);
            // The same port again after a Stop, so that a session can find it gone and back.
            _listener = new TcpListener(IPAddress.Loopback, Port != 0 ? Port : _requestedPort);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "https accept" };
            _thread.Start();
            _log("https: listening on 127.0.0.1:" + Port + " (" + _certificate.Subject + ")");
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            try { _listener?.Stop(); } catch (Exception) { }
            lock (_clients) foreach (TcpClient c in _clients) try { c.Close(); } catch (Exception) { }
            _thread?.Join(2000);
            _log("https: stopped");
        }

        public void Dispose() => Stop();

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); }
                catch (Exception) { break; }
                lock (_clients) _clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "https client" }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            try
            {
                c.ReceiveTimeout = c.SendTimeout = 30000;
                using (var ssl = new SslStream(c.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    string head = ReadHead(ssl);
                    if (head == null) return;
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] start = lines[0].Split(' ');
                    string method = start[0], path = start.Length > 1 ? start[1] : "/";
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string l in lines.Skip(1))
                    {
                        int colon = l.IndexOf(':');
                        if (colon > 0) headers[l.Substring(0, colon).Trim()] = l.Substring(colon + 1).Trim();
                    }
                    byte[] body = headers.TryGetValue("Content-Length", out string cl) ? ReadExact(ssl, int.Parse(cl)) : new byte[0];
                    lock (_requests) _requests.Add(method + " " + path + " " + body.Length);
                    _log($"https: {method} {path} with {body.Length} bytes");
                    int status = 200;
                    byte[] answer;
                    if (method == "GET") answer = GetAnswer(path);
                    else if (method == "POST") answer = Encoding.ASCII.GetBytes(PostAnswer(body));
                    else { status = 405; answer = Encoding.ASCII.GetBytes("method not allowed"); }
                    byte[] reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Method Not Allowed")}\r\n"
                        + "Content-Type: text/plain\r\n" + (path.Contains("nolength") ? "" : "Content-Length: " + answer.Length + "\r\n") + "Connection: close\r\n\r\n");
                    ssl.Write(reply, 0, reply.Length);
                    ssl.Write(answer, 0, answer.Length);
                    ssl.Flush();
                    _log($"https: answered {status} with {answer.Length} bytes");
                }
            }
            catch (Exception e) { if (_running) _log("https: " + e.Message); }
            finally
            {
                lock (_clients) _clients.Remove(c);
                try { c.Close(); } catch (Exception) { }
            }
        }

        /// <summary>The request line and header fields, up to the blank line (not included).</summary>
        private static string ReadHead(Stream s)
        {
            var head = new List<byte>();
            while (head.Count < 65536)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n')
                    return Encoding.ASCII.GetString(head.ToArray(), 0, n - 4);
            }
            return null;
        }

        private static byte[] ReadExact(Stream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buf, got, count - got)) <= 0) throw new EndOfStreamException("request body cut short");
            return buf;
        }

        /// <summary>GET's answer: PATH + "\n" repeated and cut to the query's size=N, or once.</summary>
        public static byte[] GetAnswer(string path)
        {
            byte[] unit = Encoding.ASCII.GetBytes(path + "\n");
            int q = path.IndexOf('?');
            string size = q < 0 ? null : path.Substring(q + 1).Split('&').Where(p => p.StartsWith("size=")).Select(p => p.Substring(5)).FirstOrDefault();
            int n = int.TryParse(size, out int v) && v >= 0 ? v : unit.Length;
            var answer = new byte[n];
            for (int i = 0; i < n; i++) answer[i] = unit[i % unit.Length];
            return answer;
        }

        /// <summary>POST's answer: "length=N;sha256=HEX" (upper-case hex) of the body.</summary>
        public static string PostAnswer(byte[] body)
        {
            using (var sha = SHA256.Create())
                return "length=" + body.Length + ";sha256=" + string.Concat(sha.ComputeHash(body).Select(b => b.ToString("X2")));
        }
    }
}
