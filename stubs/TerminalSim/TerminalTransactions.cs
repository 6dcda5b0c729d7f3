// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: TransferAmount 'Q' (with the host round trip), TransferCardData 'R' and
// Administration 'S'.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TerminalSim
{
    internal sealed partial class Terminal
    {
        /// <summary>Card number used in results: the option, or the last TransferCardData.</summary>
        private string _card;
        /// <summary>Results since the last end of day, and the last financial one.</summary>
        private readonly List<Outcome> _journal = new List<Outcome>();
        private Outcome _lastFinancial;
        private int _batch = 1, _zCounter;

        /// <summary>
        /// '[00]', display texts, SEND_DATA 10 to the host and its answer (or the library's error
        /// frame), SEND_DATA 14, a receipt, then LOCAL_MODE with the amount and the result.
        /// </summary>
        [Frame(Cmd.TransferAmount)]
        private void OnTransferAmount(byte[] f)
        {
            TransferAmountRequest r = TransferAmountRequest.Parse(f);
            if (r == null) { Refuse("FORMAT ERROR"); return; }
            StandardResponse(true);
            Display(TextAmount, "AMOUNT " + Frames.Amount(r.Amount1));

            var o = NewOutcome(true);
            o.Total = r.Amount1;
            o.Type = r.Type1.ToString("X2");
            o.OptionalData = r.OptionalData;
            string request = $"REQ;tid={Tid};stan={o.Stan};type={o.Type};amount={r.Amount1};oper={r.OperId}"
                + (r.HostData.Length > 0 ? ";data=" + r.HostData.Replace(';', ',') : "");
            Display(TextWait, "PLEASE WAIT");
            Dictionary<string, string> answer = HostExchange(request, out string failure);
            if (answer == null)
            {
                o.Accepted = false;
                o.RejectionSource = 1;
                o.RejectionReason = failure;
            }
            else
            {
                o.ResponseCode = answer.Get("code");
                o.Accepted = o.ResponseCode == "00";
                o.Auth = answer.Get("auth");
                if (!o.Accepted) { o.RejectionSource = 2; o.RejectionReason = answer.Get("text"); }
            }
            Display(o.Accepted ? TextApproved : TextDeclined, o.Accepted ? "APPROVED" : "DECLINED");
            Print(Receipt("TRANSACTION TYPE 0x" + o.Type, o));
            LocalMode(o);
            Remember(o);
        }

        /// <summary>
        /// SEND_DATA 10 carrying our host request, then the relayed host answer (SEND_DATA 11) or
        /// the library's error (SEND_DATA 15), then SEND_DATA 14. An admin cancel ends the wait.
        /// </summary>
        private Dictionary<string, string> HostExchange(string request, out string failure)
        {
            failure = null;
            Dictionary<string, string> answer = null;
            // 'I' "10", fixed part up to index 15 of the data with the host timeout (seconds) at 9-11.
            byte[] frame = Frames.Bytes("I10" + "2000000" + Math.Min(999, _options.HostTimeoutSeconds).ToString("000") + "000" + request);
            if (!Send(frame)) { failure = "NO CONTACT WITH ECR"; return null; }
            byte[] reply = Expect(x => Frames.IsSendData(x, "11") || Frames.IsSendData(x, "15") || IsAdminCancel(x),
                (_options.HostTimeoutSeconds + 10) * 1000);
            if (reply == null) failure = "NO HOST ANSWER";
            else if (reply[0] == Cmd.Administration) { StandardResponse(true); failure = "CANCELLED"; }
            else if (Frames.IsSendData(reply, "15")) failure = "HOST ERROR " + (char)reply[3] + " " + Frames.Text(reply, 12).Trim('\0', ' ');
            else
            {
                answer = Frames.Fields(Frames.Text(Frames.SendDataField(reply)));
                if (!answer.ContainsKey("code")) { failure = "BAD HOST ANSWER"; answer = null; }
            }
            SendDataAndWait("14", "");
            return answer;
        }

        private static bool IsAdminCancel(byte[] f) => f[0] == Cmd.Administration && f.Length >= 28 && ((f[26] << 8) | f[27]) == AdminCode.Cancel;

        private Outcome NewOutcome(bool financial) => new Outcome
        {
            Financial = financial, Accepted = true, Pan = financial ? _card : "", IssuerId = _options.IssuerId,
            Stan = NextStan(), Sequence = NextSequence(), Session = _batch.ToString("000"), MerchantId = _options.MerchantId,
        };

        private void Remember(Outcome o)
        {
            _journal.Add(o);
            if (o.Financial) _lastFinancial = o;
        }

        private List<string> Receipt(string title, Outcome o)
        {
            var lines = new List<string> { "TERMINALSIM", "TID " + Tid, o.Time.ToString("yyyy-MM-dd HH:mm:ss"), title };
            if (o.Pan.Length > 0) lines.Add("CARD " + Frames.MaskPan(o.Pan));
            lines.Add("AMOUNT " + Frames.Amount(o.Total));
            lines.Add("STAN " + o.Stan + (o.Auth.Length > 0 ? " AUTH " + o.Auth : ""));
            lines.Add(o.Accepted ? "APPROVED" : string.Join(" ", new[] { "DECLINED", o.ResponseCode, o.RejectionReason }.Where(x => x.Length > 0)));
            return lines;
        }

        /// <summary>
        /// 'R', '0', track type, track data. The card number (digits at the start of the track)
        /// is kept for the next results; answered '[00]', a display text and a LOCAL_MODE
        /// (accepted, no accumulator update) with that card; '[03]' and a rejection without one.
        /// </summary>
        [Frame(Cmd.TransferCardData)]
        private void OnTransferCardData(byte[] f)
        {
            string track = Frames.Text(f, 3).TrimStart(';', '%', 'B', 'b');
            string pan = new string(track.TakeWhile(char.IsDigit).ToArray());
            if (f.Length < 4 || pan.Length < 8) { Refuse("NO CARD NUMBER"); return; }
            _card = pan;
            StandardResponse(true);
            Display(TextInfo, "CARD ****" + pan.Substring(pan.Length - 4));
            var o = NewOutcome(false);
            o.Pan = pan;
            o.Type = "R" + (char)f[2];
            LocalMode(o);
        }

        /// <summary>'S', twenty '0', OperID (4), '0', admin code high and low byte, [FS optional data].</summary>
        [Frame(Cmd.Administration)]
        private void OnAdministration(byte[] f)
        {
            if (f.Length < 28) { Refuse("FORMAT ERROR"); return; }
            int code = (f[26] << 8) | f[27];
            string optional = f.Length > 29 && f[28] == Frames.FS ? Frames.Text(f, 29) : "";
            switch (code)
            {
                case AdminCode.Cancel:
                    // Nothing is running (a running transaction takes the cancel itself): acknowledge,
                    // and end with a LOCAL_MODE so the library's controller is not left waiting.
                    StandardResponse(true);
                    var c = NewOutcome(false);
                    c.Type = AdminCode.Chars(code);
                    LocalMode(c);
                    break;
                case AdminCode.EndOfDay:
                    StandardResponse(true);
                    EndOfDay(optional);
                    break;
                case AdminCode.LastFinancialResult:
                    StandardResponse(true);
                    Outcome last = _lastFinancial ?? new Outcome { Accepted = false, Financial = false, RejectionReason = "NO TRANSACTION" };
                    SendAndWait(last.Build(Cmd.LastFinancialResult, Tid, _options.IssuerIdLength, Attributes.UseExtendedLocalMode != 0));
                    break;
                case AdminCode.Reversal:
                    StandardResponse(true);
                    Reversal(optional);
                    break;
                default:
                    StandardResponse(true);
                    Display(TextInfo, "ADMIN " + AdminCode.Chars(code));
                    var o = NewOutcome(false);
                    o.Type = AdminCode.Chars(code);
                    o.OptionalData = optional;
                    LocalMode(o);
                    Remember(o);
                    break;
            }
        }

        /// <summary>Reverses the last financial result when it was accepted and not yet reversed.</summary>
        private void Reversal(string optional)
        {
            Outcome last = _lastFinancial;
            var o = NewOutcome(true);
            o.Type = AdminCode.Chars(AdminCode.Reversal);
            o.OptionalData = optional;
            if (last != null && last.Accepted && !last.Reversed)
            {
                last.Reversed = true;
                o.Total = last.Total;
                o.Pan = last.Pan;
            }
            else { o.Accepted = false; o.RejectionSource = 1; o.RejectionReason = "NOTHING TO REVERSE"; }
            Display(o.Accepted ? TextApproved : TextDeclined, o.Accepted ? "REVERSED" : "NOT REVERSED");
            Print(Receipt("REVERSAL", o));
            LocalMode(o);
            Remember(o);
        }

        /// <summary>
        /// Report data as SEND_DATA 01 (header), 02 (reconciliation amounts) and 05 (Z report),
        /// which the library turns into TLD events, then the printed report and a LOCAL_MODE.
        /// Counts the accepted, not reversed financial results since the last end of day.
        /// </summary>
        private void EndOfDay(string optional)
        {
            List<Outcome> done = _journal.Where(x => x.Financial && x.Accepted && !x.Reversed && x.Type != AdminCode.Chars(AdminCode.Reversal)).ToList();
            long total = done.Sum(x => x.Total);
            _zCounter++;
            string now = DateTime.Now.ToString("yyyyMMddHHmmss");
            SendDataAndWait("01", $"TID={Tid};BATCH={_batch:000};DATE={now}");
            SendDataAndWait("02", $"COUNT={done.Count};TOTAL={total}");
            SendDataAndWait("05", $"Z={_zCounter};COUNT={done.Count};TOTAL={total}");
            Print(new[] { "TERMINALSIM", "TID " + Tid, "END OF DAY", "BATCH " + _batch.ToString("000"), "Z " + _zCounter,
                "COUNT " + done.Count, "TOTAL " + Frames.Amount(total) });
            var o = NewOutcome(false);
            o.Type = AdminCode.Chars(AdminCode.EndOfDay);
            o.Total = total;
            o.XZCounter = _zCounter.ToString();
            o.OptionalData = optional;
            LocalMode(o);
            _journal.Clear();
            _batch++;
        }
    }
}
