// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: the terminal's core. Frames from the ECR go into an inbox; one worker thread takes
// them in order and runs the handler for the command byte (methods marked [Frame] or [SendData]
// in any file of this partial class, found by reflection, so a new feature is a new file).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TerminalSim
{
    /// <summary>Marks a Terminal method void M(byte[] frame) as the handler of an ECR frame's command byte.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class FrameAttribute : Attribute
    {
        public readonly byte Command;
        public FrameAttribute(byte command) { Command = command; }
    }

    /// <summary>Marks a Terminal method void M(byte[] frame) as the handler of an ECR SEND_DATA code.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class SendDataAttribute : Attribute
    {
        public readonly string Code;
        public SendDataAttribute(string code) { Code = code; }
    }

    /// <summary>The ECR's settings from its DEVICE_ATTRIBUTE 'a' frame (-1: not received).</summary>
    public sealed class DeviceAttributes
    {
        public string Raw = "", VendorInfo = "";
        public int CutterSupport = -1, PrinterWidth = -1, DisplayWidth = -1, IndicateEotTransaction = -1,
            AutoGetCustomerInfo = -1, TerminalReady = -1, UseDisplayTextID = -1, UseExtendedLocalMode = -1,
            UseSplitDisplayText = -1, AlwaysUseTotalAmountInExtendedLM = -1, PreventLoyaltyFromPurchase = -1, PinByPass = -1;

        /// <summary>
        /// 'a' + VendorInfoExtended + ';' + twelve numbers joined by ';'. The
        /// vendor info holds ';' itself, so the numbers are counted from the end.
        /// </summary>
        public static DeviceAttributes Parse(byte[] f)
        {
            var d = new DeviceAttributes { Raw = Frames.Text(f, 1) };
            string[] fields = d.Raw.Split(';');
            if (fields.Length < 13) return d;
            int n = fields.Length - 12;
            int Num(int i) => int.TryParse(fields[n + i], out int v) ? v : -1;
            d.VendorInfo = string.Join(";", fields.Take(n));
            d.CutterSupport = Num(0); d.PrinterWidth = Num(1); d.DisplayWidth = Num(2); d.IndicateEotTransaction = Num(3);
            d.AutoGetCustomerInfo = Num(4); d.TerminalReady = Num(5); d.UseDisplayTextID = Num(6); d.UseExtendedLocalMode = Num(7);
            d.UseSplitDisplayText = Num(8); d.AlwaysUseTotalAmountInExtendedLM = Num(9); d.PreventLoyaltyFromPurchase = Num(10);
            d.PinByPass = Num(11);
            return d;
        }
    }

    internal sealed partial class Terminal
    {
        /// <summary>How long to wait for the ECR's '[' after a frame it must answer, and after others.</summary>
        private const int AnswerWaitMs = 2000, OptionalAnswerWaitMs = 500;
        /// <summary>Display text IDs we use (bytes 2-3 of DISPLAY_TEXT) when the ECR asked for IDs.</summary>
        private const int TextCustom = 0, TextAmount = 1, TextWait = 2, TextApproved = 3, TextDeclined = 4, TextInfo = 5;
        private const char DisplaySource = '1';

        private static readonly Dictionary<byte, MethodInfo> FrameHandlers = new Dictionary<byte, MethodInfo>();
        private static readonly Dictionary<string, MethodInfo> SendDataHandlers = new Dictionary<string, MethodInfo>();

        static Terminal()
        {
            foreach (MethodInfo m in typeof(Terminal).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                foreach (FrameAttribute a in m.GetCustomAttributes<FrameAttribute>()) FrameHandlers[a.Command] = m;
                foreach (SendDataAttribute a in m.GetCustomAttributes<SendDataAttribute>()) SendDataHandlers[a.Code] = m;
            }
        }

        private readonly Simulator _sim;
        private readonly SimulatorOptions _options;
        private readonly object _lock = new object();
        private readonly List<byte[]> _inbox = new List<byte[]>();
        private readonly Queue<Action> _work = new Queue<Action>();
        private Thread _thread;
        private volatile bool _running;
        private LinkLayer _link;
        private int _stan, _sequence;

        public DeviceAttributes Attributes = new DeviceAttributes();
        private Encoding _textEncoding;

        public Terminal(Simulator sim, SimulatorOptions options)
        {
            _sim = sim;
            _options = options;
            _textEncoding = string.Equals(options.Encoding, "UTF-8", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Frames.Latin1;
            _card = options.CardPan;
        }

        private string Tid => _options.TerminalId;
        private void Log(string s) => _sim.Log(s);

        public void Start()
        {
            _running = true;
            _thread = new Thread(Work) { IsBackground = true, Name = "terminal" };
            _thread.Start();
        }

        public void Stop()
        {
            lock (_lock) { _running = false; Monitor.PulseAll(_lock); }
            if (_thread != null && Thread.CurrentThread != _thread) _thread.Join(3000);
        }

        /// <summary>A new connection: forget old frames and shake hands with the ECR.</summary>
        public void Attach(LinkLayer link)
        {
            lock (_lock)
            {
                _link = link;
                _inbox.Clear();
                _work.Enqueue(() => Handshake(link));
                Monitor.PulseAll(_lock);
            }
        }

        public void Detach(LinkLayer link)
        {
            lock (_lock)
            {
                if (_link == link) _link = null;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Called by the link layer for every frame the ECR sent.</summary>
        public void OnFrame(LinkLayer from, byte[] payload)
        {
            _sim.RecordReceived(payload);
            Log("rx: " + Frames.Printable(payload));
            lock (_lock)
            {
                if (from != _link) return;
                _inbox.Add(payload);
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Runs an action on the terminal thread (after what is already queued); false if not done in time.</summary>
        public bool Run(Func<bool> action, int timeoutMs)
        {
            var done = new ManualResetEventSlim(false);
            bool result = false;
            lock (_lock)
            {
                if (!_running) return false;
                _work.Enqueue(() => { try { result = action(); } finally { done.Set(); } });
                Monitor.PulseAll(_lock);
            }
            return done.Wait(timeoutMs) && result;
        }

        private void Work()
        {
            while (true)
            {
                Action action = null;
                byte[] frame = null;
                lock (_lock)
                {
                    while (_running && _work.Count == 0 && _inbox.Count == 0) Monitor.Wait(_lock);
                    if (!_running) return;
                    if (_work.Count > 0) action = _work.Dequeue();
                    else { frame = _inbox[0]; _inbox.RemoveAt(0); }
                }
                try
                {
                    if (action != null) action();
                    else Dispatch(frame);
                }
                catch (Exception e) { Log("terminal: " + e); }
            }
        }

        private void Dispatch(byte[] f)
        {
            if (f[0] == Cmd.SendData)
            {
                string code = Frames.SendDataCode(f);
                if (code != null && SendDataHandlers.TryGetValue(code, out MethodInfo sd)) { Invoke(sd, f); return; }
                if (Frames.SendDataField(f).FirstOrDefault() == '{') { OnJsonRequest(f); return; }
                Log($"terminal: SEND_DATA {code} not handled");
                return;
            }
            if (FrameHandlers.TryGetValue(f[0], out MethodInfo m)) Invoke(m, f);
            else Log($"terminal: frame '{(char)f[0]}' not handled");
        }

        private void Invoke(MethodInfo m, byte[] f)
        {
            try { m.Invoke(this, new object[] { f }); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        /// <summary>
        /// Takes the first frame in the inbox that matches, waiting up to timeoutMs; frames that do
        /// not match stay for the main loop. Null on timeout or when the connection is gone.
        /// </summary>
        public byte[] Expect(Func<byte[], bool> match, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lock)
            {
                LinkLayer link = _link;
                while (true)
                {
                    int i = _inbox.FindIndex(f => match(f));
                    if (i >= 0) { byte[] f = _inbox[i]; _inbox.RemoveAt(i); return f; }
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (!_running || _link == null || _link != link || left <= 0) return null;
                    Monitor.Wait(_lock, left);
                }
            }
        }

        // ---- sending -------------------------------------------------------------------------

        /// <summary>Sends one frame (blocks until the ECR ACKed it).</summary>
        public bool Send(byte[] payload)
        {
            LinkLayer link;
            lock (_lock) link = _link;
            if (link == null) { Log("tx (not connected): " + Frames.Printable(payload)); return false; }
            Log("tx: " + Frames.Printable(payload));
            _sim.RecordSent(payload);
            bool ok = link.Send(payload);
            if (!ok) Log("terminal: frame not acknowledged by the ECR");
            return ok;
        }

        /// <summary>
        /// Sends a frame and waits for the ECR's STANDARD_RESPONSE to it, so that our next frame
        /// does not cross that answer on the line. Returns the answer, or null.
        /// </summary>
        public byte[] SendAndWait(byte[] payload)
        {
            if (!Send(payload)) return null;
            byte c = payload[0];
            bool mustAnswer = c == Cmd.DisplayText || c == Cmd.PrintText || c == Cmd.LocalMode
                || c == Cmd.LastFinancialResult || c == Cmd.Barcode;
            return Expect(f => f[0] == Cmd.StandardResponse, mustAnswer ? AnswerWaitMs : OptionalAnswerWaitMs);
        }

        /// <summary>STANDARD_RESPONSE: '[' + two code characters + ']' ("00" accepted, "03" refused), as DFS13ResponseMessage.</summary>
        public void StandardResponse(bool ok) => Send(Frames.Bytes(ok ? "[00]" : "[03]"));

        /// <summary>
        /// Refuses a request we cannot read: '[03]' and a rejected LOCAL_MODE (the library's
        /// controller counts a request as running until a LOCAL_MODE or E frame comes).
        /// </summary>
        public void Refuse(string reason)
        {
            StandardResponse(false);
            LocalMode(new Outcome { Accepted = false, Financial = false, RejectionSource = 1, RejectionReason = reason });
        }

        /// <summary>DISPLAY_TEXT: 'A', source ID digit, text ID as two digits, text (cut to DisplayWidth).</summary>
        public bool Display(int textId, string text)
        {
            if (Attributes.DisplayWidth > 0 && text.Length > Attributes.DisplayWidth) text = text.Substring(0, Attributes.DisplayWidth);
            int id = Attributes.UseDisplayTextID == 0 ? 0 : textId;
            return SendAndWait(Frames.Concat(Frames.Bytes("A" + DisplaySource + id.ToString("00")), _textEncoding.GetBytes(text))) != null;
        }

        /// <summary>PRINT_TEXT: 'B', three header bytes (as the library's own print frame), the lines cut to PrinterWidth.</summary>
        public void Print(IEnumerable<string> lines)
        {
            int w = Attributes.PrinterWidth;
            string text = string.Join("\n", lines.Select(l => w > 0 && l.Length > w ? l.Substring(0, w) : l));
            SendAndWait(Frames.Concat(Frames.Bytes("B  *"), _textEncoding.GetBytes(text)));
        }

        public void LocalMode(Outcome o) => SendAndWait(o.Build(Cmd.LocalMode, Tid, _options.IssuerIdLength, Attributes.UseExtendedLocalMode != 0));

        public void SendDataAndWait(string code, string data) => SendAndWait(Frames.SendData(code, data));

        private string NextStan() => (++_stan % 1000000).ToString("000000");
        private string NextSequence() => (++_sequence % 10000).ToString("0000");

        // ---- connection start ----------------------------------------------------------------

        /// <summary>
        /// DAR, wait for the ECR's DEVICE_ATTRIBUTE, SRR_TLD with our identity and the "od"
        /// terminal attributes, then TERMINAL_READY when the ECR asked for it. Tried again until
        /// the ECR answers or the connection goes.
        /// </summary>
        private void Handshake(LinkLayer link)
        {
            for (int attempt = 1; _running; attempt++)
            {
                lock (_lock) if (_link != link) return;
                if (attempt > 1) Thread.Sleep(1000);
                if (!Send(new[] { Cmd.DeviceAttributeRequest })) continue;
                byte[] da = Expect(f => f[0] == Cmd.DeviceAttribute, 5000);
                if (da == null) { Log("terminal: no DEVICE_ATTRIBUTE answer, trying again"); continue; }
                Attributes = DeviceAttributes.Parse(da);
                Log($"terminal: ECR printer width {Attributes.PrinterWidth}, display width {Attributes.DisplayWidth}, display text IDs {Attributes.UseDisplayTextID}");
                SendAndWait(StatusRequestResponseTld());
                if (Attributes.TerminalReady != 0) SendDataAndWait("1=", "");
                _sim.SetReady(true);
                return;
            }
        }

        /// <summary>
        /// SRR_TLD 'c': TLD fields (terminal id 1002; 1004 terminal version = our terminal type and
        /// 1005 software version, as DFS13Controller reads TermType / TerminalSwVersion; serial
        /// 1010) and the "od" JSON with PayAtTable.cs's names.
        /// </summary>
        private byte[] StatusRequestResponseTld()
        {
            string od = "{\"od\":{\"ver\":\"1.0\",\"termattr\":{\"ver\":\"1.0\",\"pay_table\":0,\"tids\":1,\"mtid\":{\"tid\":\"" + Tid
                + "\"},\"issuerid_len\":" + _options.IssuerIdLength + ",\"encoding\":\"" + _options.Encoding + "\"}}}";
            return Frames.Concat(new[] { Cmd.StatusRequestResponseTld },
                Frames.Tld(Frames.TagTerminalId, Tid),
                Frames.Tld(Frames.TagTerminalVersion, _options.TerminalType),
                Frames.Tld(Frames.TagSwcVersion, _options.SoftwareVersion),
                Frames.Tld(Frames.TagItuSerialNo, SerialNumber),
                Frames.Tld(Frames.TagOptionalData, od));
        }

        private string SerialNumber => "SIM" + Tid;

        // ---- commands from the operator / tests ----------------------------------------------

        public bool CommandDisplay(string text) => Display(TextCustom, text);

        /// <summary>BARCODE '¼': the text after the command byte.</summary>
        public bool CommandBarcode(string text) => SendAndWait(Frames.Concat(new[] { Cmd.Barcode }, _textEncoding.GetBytes(text))) != null;

        /// <summary>SEND_DATA 1; (terminal status TLD) with our terminal id and the reboot tag.</summary>
        public bool CommandReboot()
        {
            byte[] tld = Frames.Concat(Frames.Tld(Frames.TagTerminalId, Tid), Frames.Tld(Frames.TagTerminalReboot, "1"));
            if (!Send(Frames.SendData("1;", tld))) return false;
            Expect(f => f[0] == Cmd.StandardResponse, OptionalAnswerWaitMs);
            return true;
        }


        // ---- frames with nothing to do ------------------------------------------------------

        [Frame(Cmd.StandardResponse)]
        private void OnStandardResponse(byte[] f) => Log("terminal: standard response " + Frames.Text(f) + " (no frame waiting for it)");

        [Frame(Cmd.DeviceAttribute)]
        private void OnDeviceAttribute(byte[] f) => Attributes = DeviceAttributes.Parse(f);

        [Frame(Cmd.ResetTimer)]
        private void OnResetTimerEcho(byte[] f) => Log("terminal: reset timer echoed");

        [SendData("11"), SendData("15")]
        private void OnLateHostAnswer(byte[] f) => Log("terminal: host answer with no transaction waiting for it");
    }
}
