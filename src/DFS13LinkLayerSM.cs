/*
 * Abstract base for the link-layer state machines, holding the shared TerminalIO and the log
 * helpers: a CRC32 label for a frame and two routines that mask parts of a hex dump and its text
 * column in place.
 */
using System;
using Force.Crc32;

namespace FENSAREX.BAXI
{
    abstract class DFS13LinkLayerSM
    {
        protected TerminalIO _terminalIO;
        internal abstract void StopLinkLayerLoop();
        internal abstract void DoMainLinkLayerLoop();
        public TerminalIO TerminalIO { get { return _terminalIO; } set { _terminalIO = value; } }

        /// <summary>
        /// Example: hash bytes 1A 2B 3C 4D yield "0x1A2B3C4D"; reversing them on little-endian
        /// hosts makes ToUInt32 read the bytes most significant first, and leading zeros are not
        /// padded.
        /// </summary>
        protected static String GetCheckSumValue(byte[] bytes)
        {
            Crc32Algorithm crc32 = new Crc32Algorithm();
            byte[] hash = crc32.ComputeHash(bytes);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(hash);
            uint crc = BitConverter.ToUInt32(hash, 0);
            return string.Format("0x{0:X}", crc);
        }

        /// <summary>
        /// Keeps the first 48 text characters and the first 48 hex entries and replaces the rest
        /// with '.' and ".."; a frame of 48 bytes or fewer is left unchanged.
        /// </summary>
        protected void MaskSendDataFunction(ref String asciiValue, ref String[] hexbytearray)
        {
            char[] asciiValueCharArray = asciiValue.ToCharArray();

            for (int i = 0; i < asciiValueCharArray.Length; i++)
            {
                if (i > 47)
                {
                    asciiValueCharArray[i] = '.';
                }
            }

            asciiValue = String.Join("", asciiValueCharArray);
            for (int i = 0; i < hexbytearray.Length; i++)
            {
                if (i > 47)
                {
                    hexbytearray[i] = "..";
                }
            }
        }

        /// <summary>
        /// Masks everything after the first character that follows "ecr2psp"; for example, with the
        /// marker at index 10, start_pos is 17 and positions from 18 on are masked in both arrays.
        /// </summary>
        protected void MaskEcr2PspOptionalData(ref String asciiValue, ref String[] hexbytearray)
        {
            string substr = "ecr2psp";
            int start_pos = asciiValue.IndexOf(substr) + substr.Length;
            char[] asciiValueCharArray = asciiValue.ToCharArray();

            for (int i = 0; i < asciiValueCharArray.Length; i++)
            {
                if (i > start_pos)
                {
                    asciiValueCharArray[i] = '.';
                }
            }

            asciiValue = String.Join("", asciiValueCharArray);

            for (int i = 0; i < hexbytearray.Length; i++)
            {
                if (i > start_pos)
                {
                    hexbytearray[i] = "..";
                }
            }
        }
    }
}
