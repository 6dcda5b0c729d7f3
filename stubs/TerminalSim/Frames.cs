// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// This file: building and reading the frame payloads (the bytes inside the link layer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TerminalSim
{
    /// <summary>Command bytes (byte 0 of a payload), as DFS13Message.Cmd names them.</summary>
    internal static class Cmd
    {
        public const byte DisplayText = (byte)'A', PrintText = (byte)'B', ResetTimer = (byte)'C', LocalMode = (byte)'D',
            LastFinancialResult = (byte)'E', SendData = (byte)'I', TransferAmount = (byte)'Q', TransferCardData = (byte)'R',
            Administration = (byte)'S', StandardResponse = (byte)'[', DeviceAttributeRequest = (byte)'`',
            DeviceAttribute = (byte)'a', StatusRequestResponse = (byte)'b', StatusRequestResponseTld = (byte)'c',
            Bib = 0xAA /* 'ª' */, Barcode = 0xBC /* '¼' */;
    }

    /// <summary>Admin codes as Enums.cs AdministrationFunctions names them (two bytes, high then low).</summary>
    internal static class AdminCode
    {
        public const int EndOfDay = 12592, Cancel = 12594, Reversal = 12596, LastFinancialResult = 12604,
            SoftwareDownload = 12606, DataSetDownload = 12607;
        public static string Chars(int code) => "" + (char)(code >> 8) + (char)(code & 0xFF);
    }

    internal static class Frames
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        public const byte FS = 28, US = 0x1F, RS = 0x1E;

        /// <summary>TLD tags of TLDParser.cs.</summary>
        public const string TagTestInfo = "1000", TagStatusInfo = "1001", TagTerminalId = "1002", TagSiteId = "1003",
            TagTerminalVersion = "1004", TagSwcVersion = "1005", TagItuSerialNo = "1010", TagTerminalReboot = "1016",
            TagEncCardNo = "3007", TagEncCardNoAndIssuer = "3008",
            /// <summary>Our own choice: the tag that carries the "od" JSON in SRR_TLD (the library finds it anywhere in the frame).</summary>
            TagOptionalData = "1020";

        public static string Text(byte[] b, int start = 0, int length = -1)
        {
            if (start >= b.Length) return "";
            return Latin1.GetString(b, start, length < 0 ? b.Length - start : Math.Min(length, b.Length - start));
        }

        public static byte[] Bytes(string s) => Latin1.GetBytes(s);

        public static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Readable form for the log: control bytes as &lt;XX&gt;.</summary>
        public static string Printable(byte[] b)
        {
            var sb = new StringBuilder();
            foreach (byte c in b) sb.Append(c < 32 || c == 127 ? $"<{c:X2}>" : ((char)c).ToString());
            return sb.ToString();
        }

        /// <summary>Minor units with two decimals: 12345 -> "123.45".</summary>
        public static string Amount(long minor)
        {
            long a = Math.Abs(minor);
            return (minor < 0 ? "-" : "") + (a / 100).ToString(CultureInfo.InvariantCulture) + "." + (a % 100).ToString("00");
        }

        /// <summary>Reads an 11-character amount field as DFS13TransferAmountMessage writes it ("000000000-5" too).</summary>
        public static long ParseAmount(string field)
        {
            string t = field.Trim();
            bool negative = t.Contains('-');
            string digits = new string(t.Where(char.IsDigit).ToArray());
            long v = digits.Length == 0 ? 0 : long.Parse(digits.Length > 18 ? digits.Substring(digits.Length - 18) : digits);
            return negative ? -v : v;
        }

        public static string MaskPan(string pan) =>
            pan.Length <= 4 ? pan : new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);

        /// <summary>SEND_DATA: 'I', two code characters, the rest of the ten-byte fixed field, data.</summary>
        public static byte[] SendData(string code, string data) => SendData(code, Bytes(data));

        public static byte[] SendData(string code, byte[] data) => Concat(Bytes("I" + code + "20000000"), data);

        /// <summary>Send-data code of a SEND_DATA payload ("10", "1=", ...), or null.</summary>
        public static string SendDataCode(byte[] f) => f.Length >= 3 && f[0] == Cmd.SendData ? Text(f, 1, 2) : null;

        public static bool IsSendData(byte[] f, string code) => SendDataCode(f) == code;

        /// <summary>Data part of a SEND_DATA payload: what follows 'I' and the ten-byte fixed field.</summary>
        public static byte[] SendDataField(byte[] f) => f.Length > 11 ? f.Skip(11).ToArray() : new byte[0];

        /// <summary>One TLD field: tag, US, four-digit length, US, data, RS.</summary>
        public static byte[] Tld(string tag, string value) => Tld(tag, Bytes(value ?? ""));

        public static byte[] Tld(string tag, byte[] value) =>
            Concat(Bytes(tag), new[] { US }, Bytes(value.Length.ToString("0000")), new[] { US }, value, new[] { RS });

        /// <summary>
        /// Fields of a TLD buffer in order; a bare four-digit tag (allowed in requests, also several
        /// in a row) gets a null value. Stops at the first malformed field, as TLDParser.GetTLDTag does.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseTld(byte[] data)
        {
            var result = new List<KeyValuePair<string, string>>();
            int pos = 0;
            while (pos + 4 <= data.Length && Enumerable.Range(pos, 4).All(i => data[i] >= '0' && data[i] <= '9'))
            {
                string tag = Text(data, pos, 4);
                if (pos + 4 == data.Length || (data[pos + 4] >= '0' && data[pos + 4] <= '9'))
                {
                    result.Add(new KeyValuePair<string, string>(tag, null));
                    pos += 4;
                    continue;
                }
                if (data[pos + 4] != US || pos + 10 > data.Length || data[pos + 9] != US
                    || !int.TryParse(Text(data, pos + 5, 4), out int len) || pos + 10 + len >= data.Length || data[pos + 10 + len] != RS)
                    break;
                result.Add(new KeyValuePair<string, string>(tag, Text(data, pos + 10, len)));
                pos += 11 + len;
            }
            return result;
        }

        /// <summary>"k=v;k=v" -> dictionary (our own host message layout).</summary>
        public static Dictionary<string, string> Fields(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (string part in s.Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0) d[part.Substring(0, i)] = part.Substring(i + 1);
            }
            return d;
        }

        public static string Get(this Dictionary<string, string> d, string key) => d.TryGetValue(key, out string v) ? v : "";
    }

    /// <summary>
    /// TRANSFER_AMOUNT 'Q' as DFS13TransferAmountMessage lays it out: 'Q', twenty '0', OperID (4),
    /// '0', Type1, Amount1 (11), Type2, Amount2 (11), Type3, Amount3 (11), host data, then
    /// FS-separated article details, payment condition, auth code, optional data.
    /// </summary>
    internal sealed class TransferAmountRequest
    {
        public string OperId, HostData = "", ArticleDetails = "", PaymentCondition = "", AuthCode = "", OptionalData = "";
        public byte Type1, Type2, Type3;
        public long Amount1, Amount2, Amount3;

        public static TransferAmountRequest Parse(byte[] f)
        {
            if (f.Length < 62 || f[0] != Cmd.TransferAmount) return null;
            var r = new TransferAmountRequest
            {
                OperId = Frames.Text(f, 21, 4),
                Type1 = f[26], Amount1 = Frames.ParseAmount(Frames.Text(f, 27, 11)),
                Type2 = f[38], Amount2 = Frames.ParseAmount(Frames.Text(f, 39, 11)),
                Type3 = f[50], Amount3 = Frames.ParseAmount(Frames.Text(f, 51, 11)),
            };
            string[] rest = Frames.Text(f, 62).Split((char)Frames.FS);
            r.HostData = rest[0];
            if (rest.Length > 1) r.ArticleDetails = rest[1];
            if (rest.Length > 2) r.PaymentCondition = rest[2];
            if (rest.Length > 3) r.AuthCode = rest[3];
            if (rest.Length > 4) r.OptionalData = string.Join(((char)Frames.FS).ToString(), rest.Skip(4));
            return r;
        }
    }

    /// <summary>
    /// The result of one transaction or administration, written as LOCAL_MODE 'D' or
    /// LAST_FINANCIAL_RESULT 'E' the way DFS13LocalModeMessage reads them: bytes 1-2 the result
    /// (' ',' ' accepted with accumulator update -> 0; ' ','0' accepted without -> 1; '!','0'
    /// rejected -> 2), the issuer id and truncated PAN, then ';'-separated fields 1..30.
    /// </summary>
    internal sealed class Outcome
    {
        public bool Accepted, Financial = true, Reversed;
        public long Total;
        public string Type = "", Stan = "", Auth = "", ResponseCode = "", RejectionReason = "", Pan = "",
            OptionalData = "", XZCounter = "", Session = "", Sequence = "", MerchantId = "", IssuerName = "";
        public int RejectionSource, IssuerId;
        public DateTime Time = DateTime.Now;

        public string ResultBytes => !Accepted ? "!0" : Financial ? "  " : " 0";

        public byte[] Build(byte cmd, string terminalId, int issuerIdLength, bool extended)
        {
            string issuer = Pan.Length == 0 ? "" : IssuerId.ToString(new string('0', Math.Max(1, issuerIdLength)));
            var fields = new List<string>
            {
                ResultBytes + issuer + (Pan.Length == 0 ? "" : Frames.MaskPan(Pan)),
                Time.ToString("yyyyMMddHHmmss"), "0" /* verification method; 3 would read as result 3 */, Session,
                Stan + Auth, Sequence, Total.ToString(CultureInfo.InvariantCulture), RejectionSource.ToString(),
                RejectionReason, "0" /* tip */, "0" /* surcharge */, terminalId, MerchantId, IssuerName, ResponseCode,
                "" /* TCC */, "" /* AID */, "" /* TVR */, "" /* TSI */, "" /* ATC */, "" /* AED */, "" /* IAC */,
                "" /* organisation number */, "" /* bank agent */, "" /* encrypted PAN */, "" /* account type */,
                OptionalData.Replace(';', ','), XZCounter, Type, "" /* PAR */, "" /* product type */
            };
            string text = extended ? string.Join(";", fields) : fields[0];
            return Frames.Concat(new[] { cmd }, Frames.Bytes(text));
        }
    }
}
