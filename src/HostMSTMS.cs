/*
 * Runs a queue-driven worker that relays HTTP requests from a terminal to an HTTPS host and passes
 * the replies back. DoMainHostSMLoop blocks on the host queue and dispatches each message.
 * OPEN_HOST parses address, profile and timeout and answers with a random handle. DATA frames
 * either pile up in a receive buffer while flagged as partial or, once complete, go to the host,
 * and the reply is cut into frames that fit MAX_SIZE_HOST_RECEIVE_BUF. Every outgoing frame starts
 * with the handle digits and a 0x1C separator and goes to the DFS13 controller queue. A leftover
 * reply tail waits in _pendingBufferToSend until SEND_MORE_DATA_FROM_HOST asks for it.
 */
using FENSAREX.BAXI;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace FENSAREX.BAXI
{
    class HostMSTMS
    {
        public const int APPLICATION_TIMEOUT = 60000;
        /// <summary>
        /// Upper bound on one frame to the controller, counting the handle digits, the 0x1C
        /// separator, the payload and one extra byte for each DLE in the checked part of the
        /// payload.
        /// </summary>
        public const int MAX_SIZE_HOST_RECEIVE_BUF = 6134;
        /// <summary>
        /// Random number from 0 to 9998 picked in Open; its one to four decimal digits prefix every
        /// outgoing frame and shift where the payload starts in incoming DATA frames (10 + digits +
        /// 1).
        /// </summary>
        private int Handle;
        /// <summary>
        /// Static, like _recTimeoutInMilliSeconds, so every instance shares whichever value
        /// StartHost stored last.
        /// </summary>
        public static int TimeoutInMilliSeconds { get; set; }
        private MessageQueueNets _QOHost = null;
        private MessageQueueNets _QODFS13Controller = null;
        private int _port;
        private static int _recTimeoutInMilliSeconds { get; set; }
        private string _ipAddressStr;
        private string _profile;
        /// <summary>
        /// Unsent tail of the last host reply, resent through HandleSendHostResponse on
        /// SEND_MORE_DATA_FROM_HOST; null once a reply has gone out whole.
        /// </summary>
        private byte[] _pendingBufferToSend;
        /// <summary>
        /// Request bytes collected from continuation frames; HandleSendToHostRequest puts them in
        /// front of the final frame's bytes and then clears this field.
        /// </summary>
        private byte[] _pendingBufferToReceive;
        private FileAccessService _fileAccessHost;
        /// <summary>
        /// Set true when the loop starts and cleared by Stop; the loop tests it only after Receive
        /// has returned a message.
        /// </summary>
        private bool bRunning;

        /// <summary>
        /// _QOHost is only read from; _QODFS13Controller receives every handle, reply,
        /// request-for-more and error frame this class produces.
        /// </summary>
        public HostMSTMS(MessageQueueNets qoHost, MessageQueueNets qoDFS13Controller)
        {
            _QOHost = qoHost;
            _QODFS13Controller = qoDFS13Controller;
        }

        /// <summary>
        /// Only records settings; no connection is made here, because HandleSendToHostRequest
        /// creates a fresh web request for every complete request.
        /// </summary>
        internal void StartHost(int port, string ipAddress, int receiveTimeout, FileAccessService fileAccessHost, string profile)
        {
            _recTimeoutInMilliSeconds = receiveTimeout;
            TimeoutInMilliSeconds = receiveTimeout;
            _fileAccessHost = fileAccessHost;
            _ipAddressStr = ipAddress;
            _port = port;
        }

        /// <summary>
        /// Handles one message at a time on the calling thread, so the pending buffers and Handle
        /// change only between messages.
        /// </summary>
        internal void DoMainHostSMLoop()
        {
            Message message = null;
            bRunning = true;

            try
            {
                while (bRunning)
                {
                    _QOHost.Receive("HostMSTMS.DoMainHostSMLoop", ref message, -1);

                    switch (message.MsgType)
                    {
                        case Message.Type.CLOSE:
                            StopHost();
                            break;
                        case Message.Type.DATA:
                            DataReceived data = (DataReceived)message;
                            // The third byte of a DATA frame decides the path: the character '1'
                            // buffers the payload and asks the terminal for the next part, and any
                            // other value treats the request as complete and sends it to the host.
                            if (data.data[2] == '1')
                            {
                                HandleSendToItuForMoreData(data);
                            }
                            else
                                HandleSendHostResponse(HandleSendToHostRequest(data));
                            break;
                        case Message.Type.CONTROL_COMMAND:
                            ControlCommand controlCommandMessage = (ControlCommand)message;
                            if (controlCommandMessage.ctrlCmd == ControlCommand.enCommand.HOST_DISCONNECT_REQ)
                            {
                                StopHost();
                            }
                            break;
                        // Sends the next slice of a reply that did not fit in one frame; the same
                        // size rules apply to the tail, so a long reply can take several rounds.
                        case Message.Type.SEND_MORE_DATA_FROM_HOST:
                            HandleSendHostResponse(_pendingBufferToSend);
                            break;
                        case Message.Type.OPEN_HOST:
                            DataReceived openData = (DataReceived)message;
                            Open(openData.data);
                            break;
                        default:
                            Error.Fatal("DoMainHostSMLoop unknown message.");
                            break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        #region Receive
        /// <summary>
        /// Commas are removed first, so "0A,1F" becomes {0x0A, 0x1F}; an odd trailing digit is
        /// dropped because the length is halved with integer division, and a pair that is not hex
        /// makes Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            hex = hex.Replace(",", "");
            byte[] raw = new byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return raw;
        }

        /// <summary>
        /// Uses only the low four bits, so callers pass shifted values without masking: for 0x3C,
        /// 0x3C &gt;&gt; 4 gives 3 and '3', and 0x3C itself gives 12 and 'C'.
        /// </summary>
        private static char HexChar(int value)
        {
            value &= 15;
            if (value >= 0 && value <= 9)
            {
                return (char)('0' + value);
            }
            return (char)('A' + (value - 10));
        }


        /// <summary>
        /// Produces 16 bytes per line, each line preceded by CRLF; send picks the "Tx:" or "Rx:"
        /// prefix.
        /// </summary>
        public static string HexDump(byte[] bytes, bool send)
        {

            if (bytes == null) return "<null>";

            try
            {
                // Masks the value after an iflag key before dumping; any exception, such as the
                // key sitting too near the end for the Substring length, leaves the bytes as they
                // were.
                string text = Encoding.ASCII.GetString(bytes);
                if (text.Contains("\"iflag\":\""))
                {
                    // Eleven characters cover the nine-character key with its opening quote plus
                    // two more, a one-character value and its closing quote; Replace rewrites
                    // every identical occurrence with an asterisk value.
                    string iflagField = text.Substring(text.IndexOf("\"iflag\":\""), 11);
                    text = text.Replace(iflagField, "\"iflag\":\"*\"");
                    bytes = Encoding.ASCII.GetBytes(text);
                }
                else if (text.Contains("\"iflag\":"))
                {
                    // Unquoted value: the eight-character key plus one value character is replaced
                    // by the key followed by an asterisk.
                    string iflagField = text.Substring(text.IndexOf("\"iflag\":"), 9);
                    text = text.Replace(iflagField, "\"iflag\":*");
                    bytes = Encoding.ASCII.GetBytes(text);
                }
            }
            catch (Exception) { }


            int count = bytes.Length;
            // Capacity is 78 characters per started line, so 40 bytes give 3 lines and 234
            // characters.
            StringBuilder sb = new StringBuilder(((count + 15) / 16) * 78);
            char[] lineBuf = new char[78];
            for (int i = 0; i < 78; i++) lineBuf[i] = ' ';
            bool hideSensitiveData = false;
            // Frames whose third byte equals the DFS13 SEND_DATA command are partly masked.
            if (bytes.Length > 3 && bytes[2] == DFS13Message.Cmd.SEND_DATA)
            {
                hideSensitiveData = true;
            }
            for (int i = 0; i < count; i += 16)
            {
                if (send)
                {
                    lineBuf[0] = 'T';

                }
                else
                {
                    lineBuf[0] = 'R';
                }
                lineBuf[1] = 'x';
                lineBuf[2] = ':';
                // Four hex digits of the line offset go in columns 4 to 7, from the highest nibble
                // down.
                lineBuf[4] = HexChar(i >> 12);
                lineBuf[5] = HexChar(i >> 8);
                lineBuf[6] = HexChar(i >> 4);
                lineBuf[7] = HexChar(i);
                int xpos = 11;
                int apos = 60;
                for (int x = 0; x < 16; x++)
                {
                    if (i + x >= count)
                    {
                        lineBuf[xpos] = ' ';
                        lineBuf[xpos + 1] = ' ';
                        lineBuf[apos] = ' ';
                    }
                    else
                    {
                        // i is the line offset and steps by 16, so masking starts with the line at
                        // offset 48 and the first three lines stay readable.
                        if (hideSensitiveData && i >= 47)
                        {
                            lineBuf[xpos] = '·';
                            lineBuf[xpos + 1] = '·';
                            lineBuf[apos] = '·';
                        }
                        else
                        {
                            byte b = bytes[i + x];
                            lineBuf[xpos] = HexChar(b >> 4);
                            lineBuf[xpos + 1] = HexChar(b);
                            // Bytes below 0x20 show as a middle dot; all other bytes are cast
                            // straight to char.
                            lineBuf[apos] = (b >= 0x20 ? (char)b : '·');
                        }
                    }
                    // Each byte takes three columns, with one extra space after the ninth byte;
                    // the last hex pair lands in columns 57 and 58, and the text column runs from
                    // 60 to 75, inside the 78-character line.
                    xpos += x == 8 ? 4 : 3;
                    ++apos;
                }
                sb.Append("\r\n");
                sb.Append(lineBuf);
            }
            return sb.ToString();
        }
        #endregion
        #region Send
        /// <summary>
        /// Frame layout is handle digits, 0x1C, one code byte and the UTF-8 text. Codes used here:
        /// 48 for a failed request, 49 for a timeout or failed open, 50 for failed buffering, 51
        /// for a failed reply send. The cast keeps only the low byte of the code.
        /// </summary>
        void HandleSendErrorMessageToITU(byte[] bHandle, int errorCode, string errorText)
        {

            byte[] errorTextBytes = Encoding.UTF8.GetBytes(errorText);
            byte[] dataToSend = new byte[bHandle.Length + 2 + errorTextBytes.Length];
            Array.Copy(bHandle, 0, dataToSend, 0, bHandle.Length);
            dataToSend[bHandle.Length] = 0x1C;
            dataToSend[bHandle.Length + 1] = (byte)errorCode;
            Array.Copy(errorTextBytes, 0, dataToSend, bHandle.Length + 2, errorTextBytes.Length);

            DataReceived data = new DataReceived(Message.Type.SEND_ERROR_MESSAGE);
            data.data = dataToSend;
            _QODFS13Controller.Send(data, false);
        }
        /// <summary>
        /// Returns -1 if counting throws, for example on a null array.
        /// </summary>
        private int GetDLECount(byte[] hostDataToBeSent)
        {
            try
            {
                int dleCount = 0;
                for (int i = 0; i < hostDataToBeSent.Length; i++)
                {
                    if (hostDataToBeSent[i] == DFS13LinkLayerRs232SM.CtrlChars.DLE)
                    {
                        dleCount++;
                    }
                }
                return dleCount;
            }
            catch 
            {
                return -1;
            }

        }
        /// <summary>
        /// Splits a reply into one frame within MAX_SIZE_HOST_RECEIVE_BUF and a tail kept in
        /// _pendingBufferToSend. DLE bytes in the checked span count once more against the limit,
        /// and a partial frame carries one payload byte fewer per DLE.
        /// </summary>
        private void HandleSendHostResponse(byte[] dataFromHost)
        {
            // A failed request has already sent its error frame to the terminal.
            if (dataFromHost == null)
                return;
            try
            {
                // The handle digits, followed by the 0x1C written at index bHandle.Length after
                // the branches, form the frame header.
                byte[] bHandle = Encoding.UTF8.GetBytes(Handle.ToString());
                DataReceived resp;
                // With handle "1234" (5 header bytes), a 6000-byte reply passes this test. If its
                // first 5995 bytes hold no DLE, it goes out whole. With 200 DLEs, 6205 exceeds
                // 6134, so 5795 bytes are sent and a 205-byte tail waits.
                if ((dataFromHost.Length + bHandle.Length + 1) <= MAX_SIZE_HOST_RECEIVE_BUF)
                {
                    // Only the first Length - bHandle.Length - 1 bytes are scanned for DLEs.
                    byte[] hostData = new byte[dataFromHost.Length - bHandle.Length - 1];
                    Array.Copy(dataFromHost, 0, hostData, 0, hostData.Length);
                    int dleCount = GetDLECount(hostData);
                    if ((dataFromHost.Length + bHandle.Length + 1 + dleCount) <= MAX_SIZE_HOST_RECEIVE_BUF)
                    {
                        resp = new DataReceived(Message.Type.SEND_ENTIRE_HOST_RESPONSE);
                        resp.data = new byte[dataFromHost.Length + bHandle.Length + 1];

                        Array.Copy(bHandle, 0, resp.data, 0, bHandle.Length);
                        Array.Copy(dataFromHost, 0, resp.data, bHandle.Length + 1, dataFromHost.Length);
                        // Clearing the tail marks the reply as fully delivered.
                        _pendingBufferToSend = null;
                    }
                    else
                    {
                        resp = new DataReceived(Message.Type.SEND_PARTIAL_HOST_RESPONSE);
                        byte[] partData = new byte[hostData.Length - dleCount + (bHandle.Length + 1)];
                        Array.Copy(bHandle, 0, partData, 0, bHandle.Length);
                        Array.Copy(dataFromHost, 0, partData, bHandle.Length + 1, hostData.Length - dleCount);
                        _pendingBufferToSend = new byte[dataFromHost.Length - (hostData.Length - dleCount)];
                        Array.Copy(dataFromHost, hostData.Length - dleCount, _pendingBufferToSend, 0, _pendingBufferToSend.Length);
                        resp.data = partData;
                    }
                }
                else
                {
                    // Reply too long for one frame: the first 6134 minus header bytes are scanned
                    // and shortened by the DLE count. With a four-digit handle and a 7000-byte
                    // reply holding 3 DLEs in that span, 6126 bytes go out and 874 wait.
                    resp = new DataReceived(Message.Type.SEND_PARTIAL_HOST_RESPONSE);
                    byte[] hostData = new byte[MAX_SIZE_HOST_RECEIVE_BUF - bHandle.Length - 1];
                    Array.Copy(dataFromHost, 0, hostData, 0, hostData.Length);
                    int dleCount = GetDLECount(hostData);
                    byte[] partData = new byte[hostData.Length - dleCount + (bHandle.Length + 1)];
                    Array.Copy(bHandle, 0, partData, 0, bHandle.Length);
                    Array.Copy(hostData, 0, partData, bHandle.Length + 1, hostData.Length - dleCount);
                    _pendingBufferToSend = new byte[dataFromHost.Length - (hostData.Length - dleCount)];
                    Array.Copy(dataFromHost, hostData.Length - dleCount, _pendingBufferToSend, 0, _pendingBufferToSend.Length);
                    resp.data = partData;
                }
                // Writes the separator after the handle digits in whichever frame was built.
                resp.data[bHandle.Length] = 0x1C;
                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.HostMSTMS, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMS.HandleSendHostResponse.QueueType.DFS13_CONTROLLER.Send \">", Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _QODFS13Controller.Send(resp, false);  //DFS13Controller.cs
            }
            catch (Exception ex)
            {
                byte[] bHandle = Encoding.UTF8.GetBytes(Handle.ToString());
                // Any failure while framing or queuing sends code 51 to the terminal instead of
                // the reply.
                HandleSendErrorMessageToITU(bHandle, 51, "Failed To Send Host Response To ITU");
                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.HostMSTMS, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMS.HandleSendHostResponse.QueueType.DFS13_CONTROLLER.Send \"> -- " + ex.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }
        }
        /// <summary>
        /// Appends a continuation frame's payload to _pendingBufferToReceive, then sends
        /// REQUEST_MORE_DATA_FROM_ITU carrying only the handle digits.
        /// </summary>
        private void HandleSendToItuForMoreData(DataReceived dataToHost)
        {
            try
            {
                byte[] bHandle = Encoding.UTF8.GetBytes(Handle.ToString());
                // The payload starts after 10 bytes, the handle digits and one separator, so with
                // handle "57" it begins at index 13.
                byte[] httpHeader = dataToHost.data.Skip(10 + bHandle.Length + 1).Take(dataToHost.data.Length - (10 + bHandle.Length + 1)).ToArray();


                if (_pendingBufferToReceive == null)
                {
                    _pendingBufferToReceive = httpHeader;
                }
                else
                {
                    byte[] data = new byte[_pendingBufferToReceive.Length + httpHeader.Length];
                    Array.Copy(_pendingBufferToReceive, 0, data, 0, _pendingBufferToReceive.Length);
                    Array.Copy(httpHeader, 0, data, _pendingBufferToReceive.Length, httpHeader.Length);
                    _pendingBufferToReceive = data;
                }

                //send this to DFS13 asking for more data
                DataReceived sendMoreDataToITU = new DataReceived(Message.Type.REQUEST_MORE_DATA_FROM_ITU);
                sendMoreDataToITU.data = bHandle;
                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.HostMSTMS, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMs.HandleSendToItuForMoreData.QueueType.DFS13_CONTROLLER.REQUEST_ADDITIONAL_DATA_FROM_ITU \">", Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _QODFS13Controller.Send(sendMoreDataToITU, false);  //DFS13Controller.cs

            }
            catch (Exception ex)
            {
                byte[] bHandle = Encoding.UTF8.GetBytes(Handle.ToString());
                // A failure here answers with code 50.
                HandleSendErrorMessageToITU(bHandle, 50, "Failed To Get Additional Data From ITU");
                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.HostMSTMS, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMs.HandleSendToItuForMoreData \"> -- " + ex.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }
        }
        /// <summary>
        /// Rebuilds the complete request from buffered and current bytes, sends it over HTTPS to
        /// the stored address and port, and returns a rebuilt response header followed by the body.
        /// On failure it sends an error frame and returns null.
        /// </summary>
        private byte[] HandleSendToHostRequest(DataReceived dataToHost)
        {
            byte[] bHandle = null;
            try
            {
                

                bHandle = Encoding.UTF8.GetBytes(Handle.ToString());

                // The count passed to Take is at least what remains, so everything after offset 10
                // + handle digits + 1 is kept.
                byte[] httpHeader = dataToHost.data.Skip(10 + bHandle.Length + 1).Take(dataToHost.data.Length - 10 + bHandle.Length + 1).ToArray();
                //Append back buffered bytes
                if (_pendingBufferToReceive != null && _pendingBufferToReceive.Length != 0)
                {
                    // Buffered bytes go first, and the buffer is then cleared so the next request
                    // starts empty.
                    byte[] data = new byte[_pendingBufferToReceive.Length + httpHeader.Length];
                    Array.Copy(_pendingBufferToReceive, 0, data, 0, _pendingBufferToReceive.Length);
                    Array.Copy(httpHeader, 0, data, _pendingBufferToReceive.Length, httpHeader.Length);
                    httpHeader = data;
                    _pendingBufferToReceive = null;
                }
                //Create HTTP web requests

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                HTTPHeader sendBufferHeader = new HTTPHeader(httpHeader);

                // The trimmed Request text follows the port directly, so it has to begin with the
                // path for the URL to be valid.
                string url = "https://" + _ipAddressStr + ":" + _port + sendBufferHeader.Request.Trim();
                System.Net.WebRequest request = System.Net.WebRequest.Create(url);
                // Parsed headers replace the request's header collection only when at least one
                // was found.
                if (sendBufferHeader.reqHeaders.Count > 0)
                {
                    request.Headers = sendBufferHeader.reqHeaders;
                }
                request.Method = sendBufferHeader.ReqType;

                // A body is written only for POST; other methods send none even if data was
                // parsed.
                if (sendBufferHeader.Data.Length != 0 && sendBufferHeader.ReqType == "POST")
                {
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(sendBufferHeader.Data, 0, sendBufferHeader.Data.Length);
                    }
                }

                System.Net.WebResponse response = request.GetResponse();
                byte[] responseBody;
                using (Stream responseStream = response.GetResponseStream())
                {
                    using (var reader = new BinaryReader(responseStream))
                    {
                        // With a known Content-Length, exactly that many bytes are requested;
                        // ReadBytes returns fewer if the stream ends early.
                        if (response.ContentLength >= 0)
                        {
                            responseBody = reader.ReadBytes((int)response.ContentLength);
                        }
                        else
                        {
                            // Chunked, or no Content-Length: the length is -1, so read to the end.
                            MemoryStream all = new MemoryStream();
                            responseStream.CopyTo(all);
                            responseBody = all.ToArray();
                        }
                        // The dump goes to the console, not to the host log.
                        Console.WriteLine(HexDump(responseBody, false));
                    }
                }

                // Header bytes from HttpResponse come first and the body follows, in one array
                // that HandleSendHostResponse then frames.
                byte[] httpResp = sendBufferHeader.HttpResponse(response);
                byte[] fullResponse = new byte[httpResp.Length + responseBody.Length];
                Array.Copy(httpResp, 0, fullResponse, 0, httpResp.Length);
                Array.Copy(responseBody, 0, fullResponse, httpResp.Length, responseBody.Length);


                return fullResponse;
            }
            catch (Exception ex)
            {
                // A timeout sends code 49 with the status name; any other failure sends 48 with
                // the web status or the exception message.
                WebException webEx = ex as WebException;
                if (webEx != null && webEx.Status == WebExceptionStatus.Timeout)
                {
                    HandleSendErrorMessageToITU(bHandle, 49, webEx.Status.ToString());
                }
                else
                {
                    HandleSendErrorMessageToITU(bHandle, 48, webEx != null ? webEx.Status.ToString() : ex.Message);
                }
                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.Host, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMs.HandleSendToHostRequest \"> -- " + ex.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }
            return null;
        }
        #endregion
        void StopHost()
        {


        }
        /// <summary>
        /// Clears the loop flag, then calls CancelReceiving on the host queue, because the loop
        /// only re-checks the flag after Receive returns.
        /// </summary>
        internal void Stop()
        {
            bRunning = false;
            _QOHost.CancelReceiving();
        }
        /// <summary>
        /// After the first 10 bytes the payload reads as address:port, 0x1C, profile, 0x1C, timeout
        /// in milliseconds; for example H:443, P and 30000 give port 443 and a 30000 ms timeout.
        /// </summary>
        private void Open(byte[] data)
        {
            try
            {
                byte[] profileData = data.Skip(10).Take(data.Length - 10).ToArray();
                int pos = 0;
                string[] ipAddressSection = Encoding.UTF8.GetString(ReadToSeparator(profileData, ref pos, 0x1C)).Split(':');
                string profile = Encoding.UTF8.GetString(ReadToSeparator(profileData, ref pos, 0x1C));
                // Everything after the second separator is the timeout; the count passed to Take
                // is only an upper bound.
                string timeout = Encoding.UTF8.GetString(profileData.Skip(pos).Take(data.Length - pos).ToArray());

                // int.Parse throws on a missing port or a non-numeric timeout, and a null field
                // from ReadToSeparator makes GetString throw; both end in the code 49 error frame.
                StartHost(int.Parse(ipAddressSection[1]), ipAddressSection[0], int.Parse(timeout), _fileAccessHost, profile);
                Random r = new Random();
                // Random.Next excludes its upper bound, so each open draws a new handle from 0 to
                // 9998, which is sent back as digits in SEND_HOST_HANDLE.
                Handle = r.Next(0, 9999);
                byte[] bHandle = Encoding.UTF8.GetBytes(Handle.ToString());
                DataReceived handleMessage = new DataReceived(Message.Type.SEND_HOST_HANDLE);
                handleMessage.data = new byte[bHandle.Length];
                Array.Copy(bHandle, 0, handleMessage.data, 0, bHandle.Length);
                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.HostMSTMS, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMs.Open.QueueType.DFS13_CONTROLLER.Open \">", Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _QODFS13Controller.Send(handleMessage, false);  //DFS13Controller.cs
            }
            catch (Exception ex)
            {


                // The error frame uses the current handle value, which is 0 if none was ever
                // assigned.
                byte[] bHandle = Encoding.UTF8.GetBytes(Handle.ToString());
                HandleSendErrorMessageToITU(bHandle, 49, "Failed To Establish connection with host");


                _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.HostMSTMS, DateTime.Now.TimeOfDay.ToString(), "<HostMSTMs.Open.QueueType.DFS13_CONTROLLER.Open \"> -- " + ex.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }
        }
        /// <summary>
        /// Returns the bytes from iPos up to the separator and moves iPos past it; for "ab", 0x1C,
        /// "cd" read from 0 it returns "ab" and leaves iPos at 3. With no separator, the read past
        /// the end throws and null is returned.
        /// </summary>
        private byte[] ReadToSeparator(byte[] sData, ref int iPos, int iSeparator)
        {
            try
            {
                byte[] field;
                int start = iPos;
                for (int i = iPos; i <= sData.Length; i++)
                {

                    if (sData[iPos] == iSeparator)
                    {
                        field = new byte[iPos - start];
                        Array.Copy(sData, start, field, 0, (iPos - start));
                        iPos = iPos + 1;
                        return field;
                    }
                    else
                        iPos = iPos + 1;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
