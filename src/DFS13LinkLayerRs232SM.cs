/*
 * Runs the serial link layer between the controller and the terminal as a single-threaded state
 * machine. DoMainLinkLayerLoop pulls messages from the low-level queue and feeds received bytes,
 * send requests, timeouts and close commands into the LinkStates machine. Outgoing messages wait
 * in _messagesToSendList, are framed as DLE STX payload DLE ETX LRC with each payload DLE doubled,
 * and are resent on NAK or timeout until acknowledged or the retries run out. Incoming bytes are
 * unescaped into a result frame with a running XOR checksum, answered with ACK or NAK, and
 * forwarded to the controller queue once the exchange ends. ChangeState sets the timeout for each
 * state and starts the next queued send whenever the link returns to IDLE, while HexDump masks
 * selected payload content before each frame or control byte is logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;

namespace FENSAREX.BAXI
{
    class DFS13LinkLayerRs232SM : DFS13LinkLayerSM
    {
        /// <summary>
        /// Framing bytes of the serial protocol; a DLE inside the payload is sent twice so it
        /// cannot be read as the start of a DLE STX or DLE ETX pair.
        /// </summary>
        internal static class CtrlChars
        {
            internal const byte DLE = (byte)'\x10';
            internal const byte STX = (byte)'\x02';
            internal const byte ETX = (byte)'\x03';
            internal const byte EOT = (byte)'\x04';
            internal const byte ACK = (byte)'\x06';
            internal const byte NAK = (byte)'\x15';
        }
        /// <summary>
        /// The RECEIVE_* states follow one incoming frame from DLE through checksum to its closing
        /// byte; SEND_MESSAGE waits for the peer's answer to the head of the send queue; CLOSING,
        /// once entered, is never left (see ChangeState).
        /// </summary>
        private enum LinkStates
        {
            CLOSING,
            IDLE,
            RECEIVE_WAIT_FOR_STX,
            RECEIVE_MESSAGE_STARTED,
            RECEIVE_MESSAGE_CHECKSUM,
            RECEIVE_MESSAGE_WAIT_FOR_EOT,
            SEND_MESSAGE
        }
        private enum RecMessageStatus  {NOT_COMPLETE, COMPLETE}

        #region Private fields

        /// <summary>
        /// Outgoing queue to the controller: completed frames, LINK_LAYER_ERROR messages,
        /// send-failure reports and the close acknowledgement.
        /// </summary>
        private MessageQueueNets _QODFS13Controller;
        /// <summary>
        /// Input queue read by DoMainLinkLayerLoop, carrying port data, frames to send, timeouts,
        /// GUI commands and link errors.
        /// </summary>
        private MessageQueueNets _QODFS13LowLevel;

        /// <summary>
        /// FIFO of DFS13Message objects awaiting transmission; the head stays in the list while in
        /// flight so retries resend it, and only SM_SendFinished removes it.
        /// </summary>
        private ArrayList _messagesToSendList;
        private LinkStates _linkState;
        /// <summary>
        /// Wait passed to each Receive call in the main loop, set per state by ChangeState; IDLE
        /// and CLOSING use -1.
        /// </summary>
        private int _timeout;
        /// <summary>
        /// Running XOR of the unescaped payload plus the closing DLE and ETX, compared with the
        /// checksum byte that follows them.
        /// </summary>
        private byte _lrc;
        private int _retryCounter;
        /// <summary>
        /// Kept across calls so that a DLE at the end of one port chunk still pairs with the first
        /// byte of the next chunk.
        /// </summary>
        private byte _previousByte;

        private FileAccessService _fileAccess;

        private int bufferSize;

        /// <summary>
        /// Copy of the received bytes as they came off the wire, escape DLEs included, used only to
        /// rebuild the frame for the log.
        /// </summary>
        private byte[] logFrame;
        private int logFrameIndex;

        //timeout values 
        internal const Int32 SOFIE_TIMEOUT_T1_VALUE = 1000;
        /// <summary>
        /// T1 covers waiting for STX and for the answer to a sent frame, T2 the frame body and
        /// checksum, and T4 the byte after the ACK.
        /// </summary>
        internal const Int32 SOFIE_TIMEOUT_T2_VALUE = 1000;
        internal const Int32 SOFIE_TIMEOUT_T3_VALUE = 1500;
        internal const Int32 SOFIE_TIMEOUT_T4_VALUE = 2000;

        #endregion

        private Boolean bRunning = false; //! Flag that sets if the Link state machine should be running or not

        #region Private functions
        /// <summary>
        /// Builds the multi-line log text for a frame: a CRC32 of the unmasked bytes, then rows of
        /// 16 bytes with hex on the left and a text column on the right, each prefixed Tx or Rx
        /// according to send. The iflag value and parts of SEND_DATA and TRANSFER_AMOUNT payloads
        /// are masked before printing.
        /// </summary>
        public String HexDump(byte[] bytes, Boolean send)
        {
            if (bytes == null) return "<null>";

            // The checksum is taken before any masking so it reflects the bytes actually sent or
            // received.
            String check = GetCheckSumValue(bytes);
            //replace i-flag value for log
            bytes = ReplaceiFlagValue(bytes);
            String[] dump_String_hex = Enumerable.Range(0, bytes.Length)
                     .Select(i => bytes[i].ToString("X2"))
                     .ToArray();
            // Bytes below 32 become '.' only after the hex column is built, so the hex still shows
            // their real values.
            bytes = Enumerable.Range(0, bytes.Length)
                .Select(i => bytes[i] >= 32 ? bytes[i] : (byte)'.').ToArray();

            String ascii = string.Empty;
            // Byte 2 is the first byte after DLE STX; display and print text are decoded as UTF-8
            // when that is enabled, everything else as ISO-8859-1, which gives one character per
            // byte.
            if (bytes.Length > 3 && (bytes[2] == DFS13Message.Cmd.DISPLAY_TEXT || bytes[2] == DFS13Message.Cmd.PRINT_TEXT) && BaxiCtrl.IsUTF8EncodingEnabled == true)
            {
                 ascii = System.Text.Encoding.UTF8.GetString(bytes);
            }
            else { 
               ascii = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
            }
            //mask the iflag value in CMD_Req and CMD_Send when log is printed
            if (bytes.Length > 3 && bytes[2] == DFS13Message.Cmd.SEND_DATA)
            {
                MaskSendDataFunction(ref ascii, ref dump_String_hex);
            }

            if (bytes.Length > 3 && bytes[2] == DFS13Message.Cmd.TRANSFER_AMOUNT)
            {
                if (ascii.Contains("ecr2psp"))
                {
                    MaskEcr2PspOptionalData(ref ascii, ref dump_String_hex);
                }
            }
            string[] strlist_Ascii = Split(ascii, 16).ToArray();

            // Example: a 20-byte frame gives 20 "XX" tokens joined into 59 characters, split into
            // a 48-character row (16 bytes with trailing space) and an 11-character row, paired
            // with text rows of 16 and 4 characters. Zip stops at the shorter sequence, so rows
            // pair only as far as both lists reach.
            string[] allComposed = Split(string.Join(" ", dump_String_hex), 48).ToArray().
            Zip(strlist_Ascii, (hex, str) => hex.PadRight(48, ' ') + str).ToArray();

            StringBuilder sb = new StringBuilder();
            sb.Append("\r\n");
            sb.Append("Checksum: " + check);

            foreach (string item in allComposed)
            {
                String display = "";

                if (send) display = string.Format("Tx: {0}", item);
                else display = string.Format("Rx: {0}", item);
                sb.Append("\r\n");
                sb.Append(display);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hides the first iflag value: "iflag":"1" becomes "iflag":"*" (the quoted form drops two
        /// characters, the value and its closing quote) and "iflag":1 becomes "iflag":* (one
        /// character). Bytes are re-encoded as UTF-8 only when a match exists; otherwise the input
        /// array is returned as is.
        /// </summary>
        private static byte[] ReplaceiFlagValue(byte[] bytes) {

          string asciiValue = string.Empty;
          if (bytes.Length > 3 && (bytes[2] == DFS13Message.Cmd.DISPLAY_TEXT || bytes[2] == DFS13Message.Cmd.PRINT_TEXT) && BaxiCtrl.IsUTF8EncodingEnabled == true)
          {
            asciiValue = System.Text.Encoding.UTF8.GetString(bytes);
          }
          else {
            asciiValue = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
          }

          // The quoted pattern is tested first because the unquoted one is its prefix and would
          // match both forms.
          if (asciiValue.Contains("\"iflag\":\""))
          {
            asciiValue = ReplaceString(asciiValue, "\"iflag\":\"", "\"iflag\":\"*\"", 2);
            bytes = System.Text.UTF8Encoding.UTF8.GetBytes(asciiValue);
          }
          else if (asciiValue.Contains("\"iflag\":"))
          {
            asciiValue = ReplaceString(asciiValue, "\"iflag\":", "\"iflag\":*", 1);
            bytes = System.Text.UTF8Encoding.UTF8.GetBytes(asciiValue);
          }

          return bytes;
        }

        /// <summary>
        /// Removes the first occurrence of find together with the buffer characters after it, then
        /// inserts replace at the same index; returns value unchanged when find is absent.
        /// </summary>
        private static string ReplaceString(string value, string find, string replace, int buffer)
        {
            var index = value.IndexOf(find);

            if (index < 0)
                return value;

            return value.Remove(index, find.Length + buffer).Insert(index, replace);
        }

        /// <summary>
        /// Lazily yields consecutive chunks of n characters, the last one possibly shorter; for
        /// example, 20 characters with n = 16 give chunks of 16 and 4.
        /// </summary>
        private static IEnumerable<string> Split(string str, int n)
        {
            if (string.IsNullOrEmpty(str) || n < 1)
            {
                yield return null;
            }

            for (int i = 0; i < str.Length; i += n)
            {
                yield return str.Substring(i, Math.Min(n, str.Length - i));
            }
        }

        /// <summary>
        /// Maps the low four bits of value to an uppercase hex digit; for example, 0x2B keeps 0xB
        /// and returns 'B'.
        /// </summary>
        private static char HexChar(int value)
        {
            value &= 0x0F;
            if (value >= 0 && value <= 9)
            {
                return (char)('0' + value);
            }
            else
            {
                return (char)('A' + (value - 10));
            }
        }

        /// <summary>
        /// Starts in IDLE with an empty send queue; bufferSize sizes both the receive frame and the
        /// log frame, and a received payload longer than that is discarded.
        /// </summary>
        internal DFS13LinkLayerRs232SM(MessageQueueNets qoDFS13Controller, MessageQueueNets qoDFS13LowLevel, TerminalIO terminalIO, FileAccessService fileAccess, int bufferSize)
        {
            this.bufferSize = bufferSize;
            _terminalIO = terminalIO;
            _QODFS13Controller = qoDFS13Controller;
            _QODFS13LowLevel = qoDFS13LowLevel;

            _messagesToSendList = new ArrayList();
            _linkState = LinkStates.IDLE;
            _timeout = -1;
            _fileAccess = fileAccess;
        }

        /// <summary>
        /// Sends a single control byte (ACK, NAK or EOT) unframed, logging it first.
        /// </summary>
        private void SendControlCommand(byte controlCommand)
        {
            byte[] frame = new byte[1];
            frame[0] = controlCommand;
            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), HexDump(frame, true), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            _terminalIO.SendMessage(frame, 1);
        }

        /// <summary>
        /// Nothing is reported if the link is already IDLE; SM_SendRetry calls this while still in
        /// SEND_MESSAGE, before SM_SendFinished drops the message.
        /// </summary>
        private void ReportErrorToController()
        {
            if (_linkState != LinkStates.IDLE)
            {
                ControlCommand sendError = new ControlCommand(ControlCommand.enCommand.SEND_LOW_LEVEL_FAIL, Message.UsrMsgType.ERROR);
                _QODFS13Controller.Send(sendError, false);
            }
        }

        /// <summary>
        /// Wraps the first resultFrameIndex bytes of the unescaped payload as a DFS13 message; a
        /// format error is only logged, and the message is forwarded regardless.
        /// </summary>
        private void SendFrameFromTerminalToController(byte[] resultFrame, int resultFrameIndex)
        {
            DFS13Message resultDFS13Msg = DFS13Message.CreateMessageFromITU(Message.Type.DFS13_FRAME, resultFrame, resultFrameIndex);
            if (!resultDFS13Msg.IsFormatOK())
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), "ITU message format error", Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }
            _QODFS13Controller.Send(resultDFS13Msg, false);
        }

        /// <summary>
        /// XOR over everything after DLE STX up to but excluding the last byte, counting each
        /// doubled DLE once, with the closing DLE and ETX included. Example: payload A, DLE, B is
        /// framed as DLE STX A DLE DLE B DLE ETX LRC, giving A ^ DLE ^ B ^ DLE ^ ETX = A ^ B ^ ETX,
        /// the same value the receiver accumulates in _lrc.
        /// </summary>
        private byte CalculateLRC(byte[] buf)
        {
            byte result = 0;
            //loc 2 is the result or length, will always be there
            for (Int32 i = 2; i < buf.Length - 1; i++)
            { //skip checksum of course
                // A DLE followed by another DLE is an escape pair; skipping the second keeps the
                // checksum on the unescaped data.
                if ((buf[i] == CtrlChars.DLE) && (buf[i + 1] == CtrlChars.DLE))
                    i++; //skip the second dle
                result = (byte)(result ^ buf[i]);
            }
            return result;
        }

        /// <summary>
        /// Copies the payload from index 2 on, writing each DLE twice; frameOffset grows by one per
        /// DLE so later bytes shift right.
        /// </summary>
        private void InsertDLE_EscapeChars(byte[] rawFrame, ref byte[] linkLayerFrame)
        {
            Int32 frameOffset = 2; //start of frame
            for (Int32 i = 0; i < rawFrame.Length; i++)
            {
                if (rawFrame[i] == CtrlChars.DLE)
                {
                    linkLayerFrame[i + frameOffset] = rawFrame[i];
                    frameOffset = frameOffset + 1;
                    linkLayerFrame[i + frameOffset] = CtrlChars.DLE;  //Escape char
                }
                else
                {
                    linkLayerFrame[i + frameOffset] = rawFrame[i];
                }
            }
        }

        /// <summary>
        /// Allocates the exact framed size: payload length plus one per DLE plus five bytes for DLE
        /// STX, DLE ETX and LRC; for example, a 3-byte payload containing one DLE gives 3 + 1 + 5 =
        /// 9 bytes. The LRC is computed last because CalculateLRC reads the closing DLE ETX, which
        /// must already be in place.
        /// </summary>
        private void BuildLinkLayerFrame(byte[] rawFrame, out byte[] linkLayerFrame)
        {
            Int32 numESC = 0;
            for (Int32 i = 0; i < rawFrame.Length; i++)
            {
                if (rawFrame[i] == CtrlChars.DLE)
                    numESC += 1; //DLE DLE -> 2 -> 1 is does under
            }
            linkLayerFrame = new byte[rawFrame.Length + numESC + 5]; //DLE STX DLE ETX LRC
            InsertDLE_EscapeChars(rawFrame, ref linkLayerFrame);
            linkLayerFrame[0] = CtrlChars.DLE;
            linkLayerFrame[1] = CtrlChars.STX;
            linkLayerFrame[linkLayerFrame.Length - 3] = CtrlChars.DLE;
            linkLayerFrame[linkLayerFrame.Length - 2] = CtrlChars.ETX;
            linkLayerFrame[linkLayerFrame.Length - 1] = CalculateLRC(linkLayerFrame);
        }

        /// <summary>
        /// Frames and transmits the head of the queue without removing it; the list must be
        /// non-empty when this is called.
        /// </summary>
        private void SendFromList()
        {
            IEnumerator messageEnumerator = _messagesToSendList.GetEnumerator();
            messageEnumerator.MoveNext();
            byte[] rawFrame;
            ((DFS13Message)messageEnumerator.Current).GetByteArray(out rawFrame);

            byte[] linkLayerFrame;
            BuildLinkLayerFrame(rawFrame, out linkLayerFrame);

            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), HexDump(linkLayerFrame, true), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            _terminalIO.SendMessage(linkLayerFrame, linkLayerFrame.Length);
        }

        /// <summary>
        /// Sets the state and its timeout. Once CLOSING is reached, every later call returns at
        /// once, and a move to the current state is fatal. Entering IDLE with messages queued
        /// transmits the head immediately and recurses into SEND_MESSAGE, so the queue drains
        /// without a separate trigger.
        /// </summary>
        private void ChangeState(LinkStates newState)
        {
            if (_linkState == LinkStates.CLOSING)
                return;
            if(newState == _linkState) 
                Error.Fatal("changing state to same state");

            _linkState = newState;

            switch (newState)
            {
                case LinkStates.IDLE:
                    _timeout = -1;
                    if (_messagesToSendList.Count > 0)
                    {
                        SendFromList();
                        ChangeState(LinkStates.SEND_MESSAGE);
                    }
                    break;
                case LinkStates.RECEIVE_WAIT_FOR_STX:
                    _timeout = SOFIE_TIMEOUT_T1_VALUE;
                    break;
                case LinkStates.RECEIVE_MESSAGE_STARTED:
                    _timeout = SOFIE_TIMEOUT_T2_VALUE;
                    break;
                case LinkStates.RECEIVE_MESSAGE_CHECKSUM:
                    _timeout = SOFIE_TIMEOUT_T2_VALUE;
                    break;
                case LinkStates.RECEIVE_MESSAGE_WAIT_FOR_EOT:
                    _timeout = SOFIE_TIMEOUT_T4_VALUE;
                    break;
                case LinkStates.SEND_MESSAGE:
                    // Each new send starts with a fresh retry count; retries themselves do not
                    // pass through here.
                    _retryCounter = 0;
                    _timeout = SOFIE_TIMEOUT_T1_VALUE; //sofie 100ms, 1000 works better with kora
                    break;
                case LinkStates.CLOSING:
                    _retryCounter = 0;
                    _timeout = -1;
                    break;
                default:
                    Error.Fatal("ChangeState Unexpected state.\n");
                    break;
            }
        }

        /// <summary>
        /// Processes one body byte and returns true on DLE ETX. An unpaired DLE is held back
        /// (logged only) and decides the meaning of the next byte: DLE after DLE is a literal data
        /// byte, ETX ends the frame, and STX restarts it from empty. Data bytes are stored and
        /// XORed into _lrc; a frame that would exceed the buffer is dropped and the link returns to
        /// IDLE.
        /// </summary>
        private bool Receive_HandleDataReceivedSoFar(byte incomingByte, byte previousByte, byte[] resultFrame, ref int resultFrameIndex)
        {
            Boolean endFound = false;
            if ((CtrlChars.DLE == incomingByte) && (CtrlChars.DLE != previousByte))
            {
                UpdateLogFrame(incomingByte);
            }
            else if ((CtrlChars.ETX == incomingByte) && (CtrlChars.DLE == previousByte))
            {
                // DLE and ETX are folded into _lrc to match CalculateLRC, which includes the
                // trailer in the checksum.
                _lrc ^= CtrlChars.DLE;
                _lrc ^= incomingByte;
                endFound = true;
            }
            else if ((CtrlChars.STX == incomingByte) && (CtrlChars.DLE == previousByte))
            {
                Array.Clear(resultFrame, 0, resultFrame.Length);
                resultFrameIndex = 0;
                _lrc = 0;
                ResetLogFrame();
            }
            else
            {
                if (resultFrameIndex >= resultFrame.Length)
                {
                    _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), "Received frame exceeds buffer size, frame discarded", Thread.CurrentThread.ManagedThreadId.ToString(), false);
                    ChangeState(LinkStates.IDLE);
                    return false;
                }
                resultFrame[resultFrameIndex] = incomingByte;
                resultFrameIndex = resultFrameIndex + 1;
                UpdateLogFrame(incomingByte);
                _lrc ^= incomingByte;
            }

            return endFound;
        }

        /// <summary>
        /// Allocates a fresh zeroed buffer of bufferSize for the next logged frame.
        /// </summary>
        private void ResetLogFrame()
        {
            logFrame = new byte[bufferSize];
            Array.Clear(logFrame, 0, logFrame.Length);
            logFrameIndex = 0;
        }

        /// <summary>
        /// Bytes beyond the buffer are silently left out of the log copy.
        /// </summary>
        private void UpdateLogFrame(byte incomingByte)
        {
            if (logFrameIndex >= logFrame.Length)
                return;
            logFrame[logFrameIndex] = incomingByte;
            logFrameIndex++;
        }

        /// <summary>
        /// Compares incomingByte with the accumulated _lrc, answers ACK on a match and NAK
        /// otherwise, and returns whether it matched.
        /// </summary>
        private Boolean Receive_HandleChecksum(byte incomingByte)
        {
            Boolean ok;
            if (_lrc == incomingByte)
            {
                ok = true;
                SendControlCommand(CtrlChars.ACK);
            }
            else
            {
                ok = false;
                SendControlCommand(CtrlChars.NAK);
            }
            return ok;
        }

        /// <summary>
        /// Returns false only for DLE, which the caller treats as the start of a new frame; any
        /// other byte counts as the end of the exchange.
        /// </summary>
        private Boolean Receive_HandleEot(byte incomingByte)
        {
            Boolean msgSent = true;
            if (CtrlChars.DLE == incomingByte)
            {       //The terminal always sends a DLE EOT as response to an STX from the controller.
                msgSent = false;
            }
            return msgSent;
        }

        /// <summary>
        /// Advances the state machine by one byte and returns COMPLETE only when a checksummed
        /// frame has been closed by its final byte. On receive, IDLE waits for DLE, then STX, then
        /// body bytes until DLE ETX, then the checksum, which leads either to ACK and a wait for
        /// the closing byte or to NAK and a return to IDLE. In SEND_MESSAGE, ACK ends the send with
        /// EOT, NAK triggers a resend, and any other byte ends the send anyway.
        /// </summary>
        private RecMessageStatus SM_HandleIncomingByte(byte incomingByte, byte previousByte, byte[] resultFrame, ref int resultFrameIndex)
        {
            RecMessageStatus recStatus = RecMessageStatus.NOT_COMPLETE;
            switch (_linkState)
            {
                case LinkStates.IDLE:
                    if (CtrlChars.DLE == incomingByte)
                    {
                        ChangeState(LinkStates.RECEIVE_WAIT_FOR_STX);
                    }
                    break;
                case LinkStates.RECEIVE_WAIT_FOR_STX:
                    if (CtrlChars.STX == incomingByte)
                    {
                        // The frame, checksum and log copy are reset here as well as on a
                        // mid-frame DLE STX, so each frame starts from an empty buffer.
                        System.Array.Clear(resultFrame, 0, bufferSize);
                        resultFrameIndex = 0;
                        _lrc = 0;
                        ResetLogFrame();
                        ChangeState(LinkStates.RECEIVE_MESSAGE_STARTED);
                    }
                    else
                    { //garabage char or ?
                        ChangeState(LinkStates.IDLE);
                    }
                    break;
                case LinkStates.RECEIVE_MESSAGE_STARTED:
                    if (Receive_HandleDataReceivedSoFar(incomingByte, previousByte, resultFrame, ref resultFrameIndex))
                    {
                        // The frame is logged as soon as DLE ETX arrives, before the checksum byte
                        // is known to match.
                        byte[] rawLogFrame = serialLogData(_lrc);
                        _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), HexDump(rawLogFrame, false), Thread.CurrentThread.ManagedThreadId.ToString(), false);
                        ChangeState(LinkStates.RECEIVE_MESSAGE_CHECKSUM);
                    }
                    break;
                case LinkStates.RECEIVE_MESSAGE_CHECKSUM:
                    if (_lrc == incomingByte)
                    {
                        SendControlCommand(CtrlChars.ACK);
                        ChangeState(LinkStates.RECEIVE_MESSAGE_WAIT_FOR_EOT);
                    }
                    else
                    {
                        SendControlCommand(CtrlChars.NAK);
                        ChangeState(LinkStates.IDLE);
                    }
                    break;
                case LinkStates.RECEIVE_MESSAGE_WAIT_FOR_EOT:
                    if (Receive_HandleEot(incomingByte))
                    {
                        recStatus = RecMessageStatus.COMPLETE;
                        ChangeState(LinkStates.IDLE);
                    }
                    else
                    {
                        // The collected frame is not forwarded on this path, and a following STX
                        // clears it.
                        ChangeState(LinkStates.RECEIVE_WAIT_FOR_STX);
                    }
                    break;
                case LinkStates.SEND_MESSAGE:
                    if (CtrlChars.ACK == incomingByte)
                    {
                        // EOT closes the exchange; SM_SendFinished then drops the message and,
                        // through ChangeState(IDLE), sends the next queued one if there is one.
                        SendControlCommand(CtrlChars.EOT);
                        SM_SendFinished();
                    }
                    else if (CtrlChars.NAK == incomingByte)
                    {
                        SM_SendRetry();
                    }
                    else    /* Give up - Also if we have sent a msg but there is also another msg with garbage*/
                    {
                        if (incomingByte != CtrlChars.ACK)
                        {
                            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), "Error: incomingByte: " + incomingByte.ToString() + " Not an ACK send EOT anyway to indicate end of send session", Thread.CurrentThread.ManagedThreadId.ToString(), false);
                        }
                        // SM_SendFinished runs before the ACK below, so when another message is
                        // queued, its frame is written to the port ahead of that ACK.
                        SM_SendFinished();

                        /* SPIRA 7502 - Acknowledge received data on port even if NAK failure occurred while sending data on port. This will synchronize linklayer for future messages received from the terminal. */
                        SendControlCommand(CtrlChars.ACK);
                    }
                    break;
                // Bytes that arrive after the close command are dropped.
                case LinkStates.CLOSING:
                    break;
                default:
                    Error.Fatal("HandleIncomingComResult unexp state");
                    break;
            }
            return recStatus;
        }

        /// <summary>
        /// Resends the head while fewer than four retries have been made, so a message goes out at
        /// most five times in all; after that, the controller is told of the failure and the
        /// message is dropped. Example: NAK, NAK, timeout, NAK raise the counter to 4, and the next
        /// NAK or timeout gives up.
        /// </summary>
        private void SM_SendRetry()
        {
            if (_retryCounter < 4)
            {
                SendFromList();
                _retryCounter = _retryCounter + 1;
            }
            else
            {
                ReportErrorToController();
                SM_SendFinished();
            }
        }

        /// <summary>
        /// Removes the in-flight head; the move to IDLE starts the next queued send.
        /// </summary>
        private void SM_SendFinished()
        {
            _messagesToSendList.RemoveAt(0);
            ChangeState(LinkStates.IDLE);
        }

        /// <summary>
        /// Queues the message and starts it at once only when the link is idle; in any other state
        /// it waits until ChangeState returns to IDLE.
        /// </summary>
        private void SM_HandleSendOnPortRequest(DFS13Message dfs13SendMsg)
        {
            _messagesToSendList.Add(dfs13SendMsg);
            if (_linkState == LinkStates.IDLE)
            {
                SendFromList();
                ChangeState(LinkStates.SEND_MESSAGE);
            }
        }

        /// <summary>
        /// A timeout while receiving abandons the partial frame, except after the checksum has been
        /// ACKed, where the frame is forwarded as if the closing byte had arrived. A timeout while
        /// sending counts as a NAK. Any other state is fatal.
        /// </summary>
        private void SM_HandleTimeout(byte[] resultFrame, ref int resultFrameIndex)
        {
            switch (_linkState)
            {
                case LinkStates.RECEIVE_WAIT_FOR_STX:
                case LinkStates.RECEIVE_MESSAGE_STARTED:
                case LinkStates.RECEIVE_MESSAGE_CHECKSUM:
                    ChangeState(LinkStates.IDLE);
                    break;
                case LinkStates.RECEIVE_MESSAGE_WAIT_FOR_EOT:
                    SendFrameFromTerminalToController(resultFrame, resultFrameIndex);
                    ChangeState(LinkStates.IDLE);
                    break;
                case LinkStates.SEND_MESSAGE:
                    SM_SendRetry();
                    break;
                default:
                    Error.Fatal("SM_HandleTimeout unexp state");
                    break;
            }
        }

        /// <summary>
        /// Feeds one port chunk byte by byte, forwarding each frame as soon as it completes, so one
        /// chunk can complete several frames. Only single-byte chunks are logged here; framed data
        /// is logged once it has been assembled.
        /// </summary>
        private void ConsumeReceivedBytesFromPort(byte[] incoming, byte[] resultFrame, ref int resultFrameIndex)
        {
            if (incoming.Length == 1)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), HexDump(incoming, false), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }

            for (int i = 0; i < incoming.Length; i++)
            {
                byte incomingByte = incoming[i];
                RecMessageStatus recStatus = SM_HandleIncomingByte(incomingByte, _previousByte, resultFrame, ref resultFrameIndex);
                // Example: for DLE DLE ETX, the marker set after the pair means the ETX is taken
                // as data instead of ending the frame.
                if ((CtrlChars.DLE == incomingByte) && (CtrlChars.DLE == _previousByte))
                {   //To be able to se if a DLE has ETX the next time...
                    _previousByte = 0x99; //Zero could be interpreted as the first byte received.
                }
                else
                {
                    _previousByte = incomingByte;
                }

                if (recStatus == RecMessageStatus.COMPLETE)
                {
                    SendFrameFromTerminalToController(resultFrame, resultFrameIndex);
                }
            }
        }

        /// <summary>
        /// Rebuilds the received frame for the log. The held-back DLE before ETX is the last logged
        /// byte, so it is dropped before DLE STX, DLE ETX and lrc are placed around the logged
        /// bytes. Example: body A B arrives as logFrame A B DLE with index 3; after trimming, index
        /// 2 gives a 7-byte frame DLE STX A B DLE ETX LRC.
        /// </summary>
        private byte[] serialLogData(byte lrc)
        {
            if (logFrame[logFrameIndex - 1] == CtrlChars.DLE)
            {
                logFrame[logFrameIndex - 1] = 0;
                logFrameIndex--;
            }

            Int32 LogFrameLength = logFrameIndex + 5; //STX ETX LRC LOGFRAMEINDEX has already added 2

            byte[] serialLogFrame = new byte[LogFrameLength]; //DLE STX DLE ETX LRC
            serialLogFrame[0] = CtrlChars.DLE;
            serialLogFrame[1] = CtrlChars.STX;
            serialLogFrame[LogFrameLength - 3] = CtrlChars.DLE;
            serialLogFrame[LogFrameLength - 2] = CtrlChars.ETX;
            serialLogFrame[LogFrameLength - 1] = lrc;

            Array.Copy(logFrame, 0, serialLogFrame, 2, logFrameIndex);
            return serialLogFrame;
        }

        #endregion

        #region Internal functions

        /// <summary>
        /// Clears the loop flag and calls CancelReceiving on the input queue; the flag is tested
        /// only between messages.
        /// </summary>
        internal override void StopLinkLayerLoop()
        {
            bRunning = false;
            _QODFS13LowLevel.CancelReceiving();
        }

        /// <summary>
        /// Runs until bRunning is cleared, handling one queue message per pass with the current
        /// state's timeout. The receive buffer and its fill index live here and are passed by
        /// reference to each handler that touches them. A ThreadAbortException ends the loop
        /// quietly.
        /// </summary>
        internal override void DoMainLinkLayerLoop()
        {
            Message receivedMsg = null;
            byte[] resultFrame = new byte[bufferSize];
            Int32 resultFrameIndex = 0;

            bRunning = true;

            try
            {
                while (bRunning)
                {
                    _QODFS13LowLevel.Receive("DFS13_LinkLayerSM.DoMainLinkLayerLoop", ref receivedMsg, _timeout);
                    switch (receivedMsg.MsgType)
                    {
                        case Message.Type.DATA:
                            DataReceived recDataMsg = (DataReceived)receivedMsg;
                            ConsumeReceivedBytesFromPort(recDataMsg.data, resultFrame, ref resultFrameIndex);
                            break;
                        case Message.Type.DFS13_FRAME:
                            SM_HandleSendOnPortRequest((DFS13Message)receivedMsg);
                            break;
                        case Message.Type.TIMEOUT:
                            SM_HandleTimeout(resultFrame, ref resultFrameIndex);
                            break;
                        case Message.Type.GUI_COMMAND:
                            if (((GuiCommand)receivedMsg).Cmd == GuiCommand.enCommand.GUICMD_CLOSE)
                            {
                                // The loop keeps running after the close; in CLOSING, incoming
                                // bytes are dropped and later state changes are ignored.
                                ChangeState(LinkStates.CLOSING);
                                Thread.Sleep(20); //sleep 20 msc to avoid problem when controller does a join and link layer do a close at same time
                                _QODFS13Controller.Send(new GuiCommandResp(GuiCommandResp.Status.ACCEPT), false);
                            }
                            else
                            {
                                Error.Fatal("Only guicommand supported in DFS13LinkLayer is the CLOSE command");
                            }
                            break;
                        case Message.Type.LINK_LAYER_CONTROL:
                            break;
                        // TcpIO's timeout, socket and length faults: the controller raises OnError.
                        case Message.Type.LINK_LAYER_ERROR:
                            _QODFS13Controller.Send(receivedMsg, false);
                            break;
                        default:
                            Error.Fatal("Unexpected msg in DoMainLinkLayerLoop");
                            break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
        }

        #endregion
    }
}
