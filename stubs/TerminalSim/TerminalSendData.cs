// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: SEND_DATA requests from the ECR (TLD request/command, encrypted card number, JSON)
// and BiB 'ª'.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TerminalSim
{
    internal sealed partial class Terminal
    {
        /// <summary>
        /// TLD request "19" (as TLDParser.BuildGuiCmdSendDataFromTLD makes it: bare tag or TLD
        /// fields) or TLD command "1&lt;": answered with a TLD response "1:" holding every tag of
        /// the request, with our value for the tags we know and the request's value otherwise.
        /// </summary>
        [SendData("19"), SendData("1<")]
        private void OnTldRequest(byte[] f)
        {
            var fields = Frames.ParseTld(Frames.SendDataField(f));
            byte[] answer = fields.Count == 0
                ? Frames.Tld(Frames.TagStatusInfo, "NO TAGS IN REQUEST")
                : Frames.Concat(fields.Select(kv => Frames.Tld(kv.Key, TagValue(kv.Key) ?? kv.Value ?? "")).ToArray());
            SendAndWait(Frames.SendData("1:", answer));
        }

        private string TagValue(string tag)
        {
            switch (tag)
            {
                case Frames.TagTerminalId: return Tid;
                case Frames.TagTerminalVersion: return _options.TerminalType;
                case Frames.TagSwcVersion: return _options.SoftwareVersion;
                case Frames.TagItuSerialNo: return SerialNumber;
                case Frames.TagStatusInfo: return "READY";
                case Frames.TagEncCardNo: return EncryptedCard();
                case Frames.TagEncCardNoAndIssuer: return IssuerText() + EncryptedCard();
                default: return null;
            }
        }

        /// <summary>Request for the encrypted card number "08" -> "09"; with issuer id "0:" -> "0;".</summary>
        [SendData("08")]
        private void OnEncryptedCardRequest(byte[] f) => SendDataAndWait("09", EncryptedCard());

        [SendData("0:")]
        private void OnEncryptedCardAndIssuerRequest(byte[] f) => SendDataAndWait("0;", IssuerText() + EncryptedCard());

        /// <summary>Not real encryption: the card number's bytes XOR 0x5A as hex.</summary>
        private string EncryptedCard() => string.Concat(Frames.Bytes(_card).Select(b => (b ^ 0x5A).ToString("X2")));

        private string IssuerText() => _options.IssuerId.ToString(new string('0', Math.Max(1, _options.IssuerIdLength)));

        /// <summary>
        /// JSON request ("1&gt;" or any code whose data is a JSON object): answered with SEND_DATA
        /// "1?" holding the request's fields plus "status"/"statustext". A print message part
        /// (printmsg) is acknowledged with its ver, more and row count.
        /// </summary>
        [SendData("1>")]
        private void OnJsonRequest(byte[] f)
        {
            string text = Frames.Text(Frames.SendDataField(f));
            JObject answer;
            try
            {
                JObject request = JObject.Parse(text);
                if (request["printmsg"] is JObject print)
                {
                    answer = new JObject
                    {
                        ["printmsg"] = new JObject
                        {
                            ["ver"] = print["ver"] ?? "1.0",
                            ["more"] = print["more"] ?? 0,
                            ["rowcount"] = (print["rows"] as JArray)?.Count ?? 0,
                            ["status"] = 0,
                            ["statustext"] = "OK",
                        }
                    };
                }
                else
                {
                    answer = (JObject)request.DeepClone();
                    answer["status"] = 0;
                    answer["statustext"] = "OK";
                }
            }
            catch (JsonException e)
            {
                answer = new JObject { ["status"] = 1, ["statustext"] = "INVALID JSON: " + e.Message };
            }
            string json = JsonConvert.SerializeObject(answer, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            SendDataAndWait("1?", json);
        }

        /// <summary>
        /// BiB 'ª'. Administration: 'ª', OperId (6), admin code high and low byte -> '[00]',
        /// display text, LOCAL_MODE. Transaction: 'ª' + data (byte 0 the message type) -> '[00]',
        /// receipt and LOCAL_MODE with the first run of digits in the data as amount (declined
        /// when it is the declined amount).
        /// </summary>
        [Frame(Cmd.Bib)]
        private void OnBib(byte[] f)
        {
            bool admin = f.Length == 9 && f.Skip(1).Take(6).All(b => b == ' ' || (b >= '0' && b <= '9'));
            StandardResponse(true);
            if (admin)
            {
                int code = (f[7] << 8) | f[8];
                Display(TextInfo, "BIB ADMIN " + AdminCode.Chars(code));
                var a = NewOutcome(false);
                a.Type = "BIB " + AdminCode.Chars(code);
                LocalMode(a);
                Remember(a);
                return;
            }
            byte type = f.Length > 1 ? f[1] : (byte)0;
            string digits = new string(Frames.Text(f, 2).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).Take(11).ToArray());
            var o = NewOutcome(true);
            o.Total = digits.Length > 0 ? long.Parse(digits) : 0;
            o.Type = "BIB " + type.ToString("X2");
            if (_options.DeclinedAmount.HasValue && o.Total == _options.DeclinedAmount.Value)
            {
                o.Accepted = false; o.ResponseCode = "05"; o.RejectionSource = 2; o.RejectionReason = "DECLINED";
            }
            Print(Receipt("BIB TRANSACTION 0x" + type.ToString("X2"), o));
            LocalMode(o);
            Remember(o);
        }
    }
}
