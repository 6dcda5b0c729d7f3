/*
 * Provides static helpers for moving between terminal frame bytes and characters, for hexadecimal
 * formatting and for OS detection. Decoding follows BaxiCtrl.IsUTF8EncodingEnabled, but encoding
 * and byte replacement work one byte per char. Path helpers pick the separator from the detected
 * platform.
 */
using System;

namespace FENSAREX.BAXI
{
    public class Conversions
    {
        /// <summary>
        /// Only the first len bytes are decoded, so trailing bytes past a frame end are left out.
        /// </summary>
        public static char[] ByteArr2CharArr(byte[] bArr, int len)
        {
            if (BaxiCtrl.IsUTF8EncodingEnabled)
            {
                var enc = System.Text.Encoding.UTF8;
                return enc.GetString(bArr, 0, len).ToCharArray();
            }
            else
            {
                var enc = System.Text.Encoding.GetEncoding("ISO-8859-1");
                return enc.GetString(bArr, 0, len).ToCharArray();
            }
        }

        internal static byte[] CharArr2ByteArr(char[] cArr, int len)
        {
            if (cArr == null)
                return null;

            byte[] arr = new byte[len];

            for (int i = 0; i < len; i++)
                arr[i] = (byte)cArr[i];

            return arr;
        }

        /// <summary>
        /// Only the first frameLength bytes are compared and changed, and both chars are cut to
        /// their low 8 bits before use.
        /// </summary>
        internal static void ReplaceCharInByteArr(char valueToBeReplaced, char newValue, ref byte[] buf, int frameLength)
        {
            for (int i = 0; i < frameLength; i++)
            {
                if (buf[i] == (byte)valueToBeReplaced)
                {
                    buf[i] = (byte)newValue;
                }
            }
        }

        static char[] _hexSymbols = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        /// <summary>
        /// Fills an 8-char buffer from the right and stops at the first zero remainder. For 0x1A
        /// the loop writes 'A' at 7 and '1' at 6, then breaks at ix 5, so it returns "1A". For 0 it
        /// breaks at ix 7 and returns "0". For 0xFFFFFFFF it ends at ix -1 and returns all 8
        /// digits. Output is upper case with no leading zeros.
        /// </summary>
        internal static string ToHex(uint number)
        {
            int ix = 8;

            var arr = new string(_hexSymbols[0], ix).ToCharArray();

            while (--ix >= 0)
            {
                if (number == 0)
                    break;

                arr[ix] = _hexSymbols[number & 0xF];
                number >>= 4;
            }

            return ix == 7
                     ? _hexSymbols[0].ToString()
                     : new string(arr, ix + 1, 8 - ix - 1);
        }

        public static bool IsRunningLinux()
        {
            var platform = Environment.OSVersion.Platform;

            // Unix, MacOSX and the raw platform value 128 are all treated as Linux here.
            if (platform == PlatformID.Unix || platform == PlatformID.MacOSX || ((int)platform) == 128)
                return true;

            return false;
        }

        /// <summary>
        /// Get directory delimiter depending on operation system.
        /// </summary>
        /// <returns>String with directory delimiter.</returns>
        public static string GetDirectoryDelimiter()
        {
            if (IsRunningLinux())
                return "/";

            return "\\";
        }
    }
}
