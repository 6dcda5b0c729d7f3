// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: a terminal management session through the ECR (the library's HostMSTMS, which
// sends the requests on over HTTPS). Frames, each 'I' + code + one flag byte + seven '0' + data:
//   terminal -> ECR  31 open: "ip:port" FS profile FS timeout     ECR -> terminal  32 the handle
//                    34 handle FS part of an HTTP request                          36 handle: send the next part
//                       (flag '1': more parts follow, '2': last)                   35 handle FS part of the answer
//                    36 handle: send the next part of the answer                      (flag '1': more follow, '2': last)
//                    33 handle: close ('[00]' comes back)                          37 handle FS code byte text: error
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TerminalSim
{
    /// <summary>One HTTP request the terminal sends through a management session.</summary>
    public sealed class ManagementRequest
    {
        public string Method = "GET", Path = "/";
        public byte[] Body = new byte[0];
        public string ContentType = "application/octet-stream";

        public static ManagementRequest Get(string path) => new ManagementRequest { Method = "GET", Path = path };
        public static ManagementRequest Post(string path, byte[] body) => new ManagementRequest { Method = "POST", Path = path, Body = body };

        /// <summary>A body of every byte value (DLE, FS, CR and LF too) in an order that does not repeat soon.</summary>
        public static byte[] SampleBody(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 7 + i / 256)).ToArray();

        /// <summary>The raw request text as the terminal sends it (Host is the session's address).</summary>
        public byte[] ToBytes(string host, int port)
        {
            var head = new StringBuilder(Method + " " + Path + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n");
            if (Method == "POST") head.Append("Content-Type: " + ContentType + "\r\nContent-Length: " + Body.Length + "\r\n");
            return Frames.Concat(Frames.Bytes(head + "\r\n"), Method == "POST" ? Body : new byte[0]);
        }

        public override string ToString() => Method + " " + Path + (Method == "POST" ? " (" + Body.Length + " bytes)" : "");
    }

    /// <summary>What came back for one request.</summary>
    public sealed class ManagementAnswer
    {
        public ManagementRequest Request;
        /// <summary>SEND_DATA 34 frames the request took, and 35 frames the answer came in.</summary>
        public int RequestFrames, AnswerFrames;
        /// <summary>The HTTP answer as the ECR relayed it (status line, header fields, blank line, body).</summary>
        public byte[] Raw;
        public int Status;
        public string StatusLine = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        /// <summary>An error frame (37) came instead: its code byte (48 '0', 49 '1', ...) and text.</summary>
        public bool ErrorFrame;
        public int ErrorCode;
        public string ErrorText = "";
        /// <summary>Why there is no answer (no frame in time, wrong handle, ...), or null.</summary>
        public string Failure;
        /// <summary>Status 200 and the body HttpsServer gives for this request (GET: path repeated; POST: length and hash).</summary>
        public bool Checked;

        public override string ToString() =>
            Request + " -> " + (Failure != null ? "FAILED: " + Failure
                : ErrorFrame ? $"error frame, code {ErrorCode} ('{(char)ErrorCode}') {ErrorText}"
                : $"{StatusLine}, {Body.Length} bytes in {AnswerFrames} part(s), sent in {RequestFrames} part(s), "
                  + (Checked ? "as expected" : "NOT as expected") + (Request.Method == "POST" ? ": " + Frames.Text(Body) : ""));
    }

    internal sealed partial class Terminal
    {
        /// <summary>Request bytes per SEND_DATA 34 frame (the library's link layer takes BufferSize bytes a frame).</summary>
        internal const int ManagementPartSize = 1000;
        private const int ManagementFrameWaitMs = 10000, ManagementAnswerWaitMs = 120000;

        /// <summary>
        /// Runs a whole session on the terminal thread: open towards host:port, each request in
        /// turn (a failed one does not stop the next), close. One answer per request.
        /// </summary>
        public IReadOnlyList<ManagementAnswer> RunManagementSession(string host, int port, IEnumerable<ManagementRequest> requests)
        {
            var answers = new List<ManagementAnswer>();
            List<ManagementRequest> list = requests.ToList();
            Run(() => ManagementSession(host, port, list, answers), ManagementAnswerWaitMs * (list.Count + 1));
            lock (answers)
            {
                foreach (ManagementRequest r in list.Skip(answers.Count)) answers.Add(new ManagementAnswer { Request = r, Failure = "session did not get to it" });
                return answers.ToList();
            }
        }

        private bool ManagementSession(string host, int port, List<ManagementRequest> requests, List<ManagementAnswer> answers)
        {
            Log($"terminal: management session to {host}:{port}");
            string handle = null, failure;
            if (!Send(MstmsFrame("31", '2', Frames.Bytes(host + ":" + port + (char)Frames.FS + "TMS" + (char)Frames.FS + "60"))))
                failure = "open frame not acknowledged";
            else
            {
                byte[] f = Expect(x => IsMstms(x, "32") || IsMstms(x, "37"), ManagementFrameWaitMs);
                failure = f == null ? "no handle (32) for the open frame"
                    : IsMstms(f, "37") ? "open refused: " + Frames.Printable(Frames.SendDataField(f)) : null;
                if (failure == null) handle = Frames.Text(Frames.SendDataField(f));
            }
            foreach (ManagementRequest r in requests)
            {
                var a = new ManagementAnswer { Request = r, Failure = failure };
                if (handle != null) ManagementExchange(handle, host, port, a);
                Log("terminal: management " + a);
                lock (answers) answers.Add(a);
            }
            if (handle != null && Send(MstmsFrame("33", '2', Frames.Bytes(handle))))
                Expect(x => x[0] == Cmd.StandardResponse, AnswerWaitMs);
            return failure == null;
        }

        /// <summary>One request: its 34 parts (after each but the last the ECR asks for more with 36), then the 35 parts of the answer (we ask for each next one with 36).</summary>
        private void ManagementExchange(string handle, string host, int port, ManagementAnswer a)
        {
            byte[] request = a.Request.ToBytes(host, port);
            byte[] prefix = Frames.Concat(Frames.Bytes(handle), new[] { Frames.FS });
            byte[] f = null;
            for (int at = 0; at < request.Length; at += ManagementPartSize)
            {
                bool last = at + ManagementPartSize >= request.Length;
                byte[] part = request.Skip(at).Take(ManagementPartSize).ToArray();
                a.RequestFrames++;
                if (!Send(MstmsFrame("34", last ? '2' : '1', Frames.Concat(prefix, part)))) { a.Failure = "request part not acknowledged"; return; }
                if (last) break;
                f = Expect(x => IsMstms(x, "36") || IsMstms(x, "37"), ManagementFrameWaitMs);
                if (f == null) { a.Failure = "no request for the next part (36)"; return; }
                if (IsMstms(f, "37")) { ReadErrorFrame(f, a); return; }
            }
            var answer = new List<byte>();
            while (true)
            {
                f = Expect(x => IsMstms(x, "35") || IsMstms(x, "37"), ManagementAnswerWaitMs);
                if (f == null) { a.Failure = "no answer (35)"; return; }
                if (IsMstms(f, "37")) { ReadErrorFrame(f, a); return; }
                a.AnswerFrames++;
                byte[] data = Frames.SendDataField(f);
                int fs = Array.IndexOf(data, Frames.FS);
                if (fs < 0 || Frames.Text(data, 0, fs) != handle) { a.Failure = "answer part without our handle " + handle; return; }
                answer.AddRange(data.Skip(fs + 1));
                if (f[3] != '1') break;
                if (!Send(MstmsFrame("36", '2', Frames.Bytes(handle)))) { a.Failure = "request for more not acknowledged"; return; }
            }
            a.Raw = answer.ToArray();
            ReadHttpAnswer(a);
        }

        private static void ReadErrorFrame(byte[] f, ManagementAnswer a)
        {
            byte[] data = Frames.SendDataField(f);
            int fs = Array.IndexOf(data, Frames.FS);
            a.ErrorFrame = true;
            if (fs >= 0 && fs + 1 < data.Length) { a.ErrorCode = data[fs + 1]; a.ErrorText = Frames.Text(data, fs + 2); }
        }

        /// <summary>Status line, header fields and body; checks the body against Content-Length and against what HttpsServer answers.</summary>
        private static void ReadHttpAnswer(ManagementAnswer a)
        {
            byte[] raw = a.Raw;
            int end = Enumerable.Range(0, Math.Max(0, raw.Length - 3)).FirstOrDefault(i => raw[i] == '\r' && raw[i + 1] == '\n' && raw[i + 2] == '\r' && raw[i + 3] == '\n');
            if (raw.Length < 4 || raw[end] != '\r') { a.Failure = "no end of the HTTP header in " + Frames.Printable(raw.Take(200).ToArray()); return; }
            string[] lines = Frames.Text(raw, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            a.StatusLine = lines[0];
            string[] status = lines[0].Split(' ');
            a.Status = status.Length > 1 && int.TryParse(status[1], out int s) ? s : 0;
            foreach (string l in lines.Skip(1))
            {
                int colon = l.IndexOf(':');
                if (colon > 0) a.Headers[l.Substring(0, colon).Trim()] = l.Substring(colon + 1).Trim();
            }
            a.Body = raw.Skip(end + 4).ToArray();
            if (a.Headers.TryGetValue("Content-Length", out string cl) && cl != a.Body.Length.ToString(CultureInfo.InvariantCulture))
                a.Failure = $"Content-Length {cl} but {a.Body.Length} body bytes";
            byte[] expected = a.Request.Method == "POST" ? Frames.Bytes(HttpsServer.PostAnswer(a.Request.Body)) : HttpsServer.GetAnswer(a.Request.Path);
            a.Checked = a.Failure == null && a.Status == 200 && a.Body.SequenceEqual(expected);
        }

        private static byte[] MstmsFrame(string code, char flag, byte[] data) => Frames.Concat(Frames.Bytes("I" + code + flag + "0000000"), data);

        private static bool IsMstms(byte[] f, string code) => Frames.IsSendData(f, code);

        [SendData("32"), SendData("35"), SendData("36"), SendData("37")]
        private void OnLateManagementFrame(byte[] f) => Log("terminal: management frame with no session waiting for it: " + Frames.Printable(f.Take(80).ToArray()));
    }

    /// <summary>The stdin command: tms HOST:PORT GET PATH | POST PATH SIZE [; GET ... ; POST ...]</summary>
    internal static class ManagementCommand
    {
        public const string Help = "tms HOST:PORT GET PATH | POST PATH SIZE [; ...]";

        public static void Run(Simulator sim, string args)
        {
            try
            {
                string[] words = args.Trim().Split(new[] { ' ' }, 2);
                int colon = words[0].LastIndexOf(':');
                string host = words[0].Substring(0, colon);
                int port = int.Parse(words[0].Substring(colon + 1), CultureInfo.InvariantCulture);
                var requests = words[1].Split(';').Select(r => r.Trim().Split(' ')).Select(w =>
                    w[0].Equals("POST", StringComparison.OrdinalIgnoreCase)
                        ? ManagementRequest.Post(w[1], ManagementRequest.SampleBody(int.Parse(w[2], CultureInfo.InvariantCulture)))
                        : ManagementRequest.Get(w[1])).ToList();
                foreach (ManagementAnswer a in sim.RunManagementSession(host, port, requests)) Console.WriteLine(a);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine("usage: " + Help);
            }
        }
    }
}
