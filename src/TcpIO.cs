/*
 * Connects as a TCP client to a terminal at a fixed IP and port, and exchanges frames that carry a
 * two-byte big-endian length before the body. Connect opens the socket and, on success, starts a
 * dedicated thread running ReadPoller.ThreadProc. That thread blocks reading one frame at a time
 * and posts each body, or an error reason, to the DFS13_LOW_LEVEL queue of MsgQ. SendMessage
 * writes frames synchronously on the caller's thread over the same socket. The StateObject is
 * shared by both sides, and SocketClose clears its connected flag so the reading thread can tell a
 * local close from a failure on the link.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;

namespace FENSAREX.BAXI
{
    class TcpIO : TerminalIO
    {
        const int WAIT_ON_SOCKET_CONNECT_IN_SECONDS = 10;
        const int INTERCHAR_TIMEOUT = 1010; // io time out = 10ms + 1s

        const int INFINITE_TIMEOUT = 0; //: no time-out

        Socket _sockClient;
        IPEndPoint _ipEndPoint;
        IPAddress _ipAddress;
        int _port;

        //Temp. Message queue for sending data to Terminl Abstraction.
        public MessageQueueFactory MsgQ;

        //Thread for receiving the data from Application/Terminal.
        Thread _pollReadThread;

        #region BAXI Class members
        /// <summary>
        /// Sizes both _buf and _sendBuf; because SendMessage puts two prefix bytes first, an
        /// outgoing body may be at most 8190 bytes.
        /// </summary>
        const int BAXI_COM_BUFFER_SIZE = 8192;

        //Receive Poller -> to initiate the Communication Mode according to the
        //                  type of source.
        private ReadPoller readPoller;
        //To coordinate the reading and send it to the link layer....
        private StateObject so;
        //Buffer for holding the message.
        private byte[] _buf;
        //Buffer for Sending the message.
        private byte[] _sendBuf = new byte[BAXI_COM_BUFFER_SIZE];
        #endregion

        #region Class Constructors
        /// <summary>
        /// Only parses and stores the address and port; no socket exists until Connect is called.
        /// </summary>
        public TcpIO(string ip, int port, MessageQueueFactory msgQ)
        {
            MsgQ = msgQ;
            // Parse IP address
            try
            {
                _ipAddress = IPAddress.Parse(ip);
            }
            catch (Exception e)
            {
                Error.Fatal("Could not parse IP address:" + e.ToString());
            }
            _port = port;
            _buf = new byte[BAXI_COM_BUFFER_SIZE];
        }
        #endregion

        #region Public Methods
        //Connect with Terminal/Module...
        internal override bool Connect()
        {
            bool ret = false;
            SafeTcpConnect tcpConn = new SafeTcpConnect();

            // already connected?
            if (_sockClient != null && _sockClient.Connected)
                return true;

            // Drops any leftover socket that is not connected; clearing so.connected first keeps
            // an earlier reading thread from reporting an error when its socket goes away.
            SocketClose();

            // Create Socket to the Server
            _sockClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Value is in milliseconds, so the blocking Send in SendMessage may wait up to 20
            // seconds.
            _sockClient.SendTimeout = 20000;
            
            // Create IP Endpoint
            _ipEndPoint = new IPEndPoint(_ipAddress, _port);

            //Set the IP to t Terminal
            if (tcpConn.Connect(_sockClient, _ipEndPoint, WAIT_ON_SOCKET_CONNECT_IN_SECONDS) == 0)
            {
                // A return of 0 from the connect helper is the success case; each successful
                // connect gets a fresh StateObject and reading thread bound to the new socket.
                ret = true;
                so = new StateObject();
                so.tcpIO = this;
                so.workSocket = _sockClient;
                so.connected = true;

                readPoller = new ReadPoller(so);
                _pollReadThread = new Thread(new ThreadStart(readPoller.ThreadProc));
                _pollReadThread.Start();
            }
            else
            {
                // On failure the half-made socket is closed and _sockClient becomes null, so
                // IsOpen reports false.
                SocketClose();
            }
            return ret;
        }

        /// <summary>
        /// Swallows any error from closing and always reports true; Close and Dispose both end up
        /// here.
        /// </summary>
        internal override bool Disconnect()
        {
            try
            {
                SocketClose();
            }
            catch { }
            return true;
        }

        /// <summary>
        /// A no-op for TCP: the arguments are ignored and the link is made by Connect.
        /// </summary>
        internal override bool Open(int port, int baud, string deviceString)
        {
            return true;
        }

        internal override bool IsOpen()
        {
            if (_sockClient == null)
                return false;
            return _sockClient.Connected;
        }

        internal override bool SendMessage(Byte[] buf, int length)
        {
            int bytesSent = -1;

            // Example: length 300 (0x012C) gives prefix bytes 0x01 and 0x2C, and 302 bytes go out.
            _sendBuf[0] = (byte)(length >> 8);
            _sendBuf[1] = (byte)(length & 0xFF);

            // buf must hold at least length bytes and length must not exceed 8190, or Array.Copy
            // throws before anything is sent.
            Array.Copy(buf, 0, _sendBuf, 2, length);

            if (_sockClient != null)
            {
                try
                {
                    bytesSent = _sockClient.Send(_sendBuf, length + 2, SocketFlags.None);
                }
                catch (SocketException)
                {
                    Disconnect();
                }
                catch (ObjectDisposedException)
                {
                    // The receive thread closed the socket when the peer went.
                    Disconnect();
                }
                // Returns true only when the whole frame, prefix included, was sent. After a
                // SocketException or a closed socket, bytesSent stays -1 and the socket is closed.
                return bytesSent == length + 2;
            }
            return false;
        }

        /// <summary>
        /// bUserClose has no effect here.
        /// </summary>
        internal override bool Close(bool bUserClose)
        {
            return Disconnect();
        }
        #endregion

        #region Disposal Invoker
        public override void Dispose()
        {
            Disconnect();
        }
        #endregion

        #region Local helpers
        /// <summary>
        /// Order matters: so.connected is cleared before the socket closes, so the reading thread,
        /// whose pending Receive then fails, skips SendErrorToLinkLayer. With no socket, the call
        /// only clears the flag.
        /// </summary>
        void SocketClose()
        {
            if (so != null)
            {
                so.connected = false;
            }

            if (_sockClient != null)
            {
                _sockClient.Close();
                _sockClient = null;
            }
        }
        #endregion

        #region TCP receiving Class definitions
        /// <summary>
        /// Shared between TcpIO and its ReadPoller thread: buffer holds one frame body, headerLen
        /// its declared size and len how many of those bytes have arrived.
        /// </summary>
        public class StateObject
        {
            public enum ErrorReason { NoError, Timeout, Receive, MessageLength };

            // Size of receive buffer.
            public const int BUFFER_SIZE = 8192;

            // Receive buffer.
            public byte[] buffer = new byte[BUFFER_SIZE];

            // Client socket.
            public Socket workSocket = null;

            // Number of telegram bytes received
            public int len = 0;

            //To hold th telegram header
            public int headerLen;

            //Instance of TcpIO
            public TcpIO tcpIO;

            /// <summary>
            /// True from Connect until SocketClose or the end of the reading loop; errorReason is
            /// set by ReadHeader or ReadBody just before they return false.
            /// </summary>
            public Boolean connected;

            public ErrorReason errorReason;

        }

        /// <summary>
        /// Alternates between reading a two-byte length and reading that many body bytes; any
        /// failure ends the loop for good, and only a new Connect starts a new poller.
        /// </summary>
        public class ReadPoller
        {
            private enum ReadState { ReadHeader, ReadBody };

            private StateObject so;

            /// <summary>
            /// Set by ThreadProc itself after a failed read; ThreadProc resets it to false when it
            /// starts.
            /// </summary>
            public bool stop;

            private ReadState readState;
            public ReadPoller(StateObject so)   // constructor
            {
                this.so = so;
            }

            public void ThreadProc()  // runs in receive thread
            {
                // ReadHeader and ReadBody catch only SocketException; a Receive on a socket closed
                // by SocketClose throws ObjectDisposedException, which ends the thread through the
                // catch below without any queue message.
                try
                {
                    readState = ReadState.ReadHeader;

                    stop = false;

                    // Polling thread stops when peer did close socket.
                    while (!stop)
                    {
                        switch (readState)
                        {
                            case ReadState.ReadHeader:
                                if (ReadHeader()){
                                    readState = ReadState.ReadBody;
                                }
                                else
                                {
                                    //Clear the communication...
                                    if (so.connected)
                                    {
                                        SendErrorToLinkLayer();    
                                    }
                                    
                                    stop = true;
                                }
                                break;
                            case ReadState.ReadBody:
                                if (ReadBody())
                                {
                                    SendToLinkLayer();
                                    readState = ReadState.ReadHeader;
                                }
                                else
                                {
                                    //Clear the communication...
                                    if (so.connected)
                                    {
                                        SendErrorToLinkLayer();
                                    }
                                    stop = true;
                                }
                                break;
                        }
                    }

                    so.workSocket.Close();
                    so.connected = false;
                }
                catch (ObjectDisposedException)
                {
                    //It is sure to receive this message during system exit.
                }
            }

            void SendErrorToLinkLayer()
            {
                DFS13LinkLayerErrorMessage msg = null;
                // Each false return from ReadHeader or ReadBody sets errorReason first, so one of
                // these three cases matches.
                switch (so.errorReason)
                {
                    case StateObject.ErrorReason.Receive:
                        msg = new DFS13LinkLayerErrorMessage(DFS13LinkLayerErrorMessage.ErrorReason.Socket);
                        break;
                    case StateObject.ErrorReason.Timeout:
                        msg = new DFS13LinkLayerErrorMessage(DFS13LinkLayerErrorMessage.ErrorReason.Timeout);
                        break;
                    case StateObject.ErrorReason.MessageLength:
                        msg = new DFS13LinkLayerErrorMessage(DFS13LinkLayerErrorMessage.ErrorReason.MessageLength);
                        break;
                }
                so.tcpIO.MsgQ.getQueueObject(QueueType.DFS13_LOW_LEVEL).Send(msg, false);
            }
            /// <summary>
            /// Copies only the so.len body bytes, without the length prefix, into a new array, so
            /// so.buffer can be cleared for the next frame; a zero-length frame yields an empty
            /// array.
            /// </summary>
            void SendToLinkLayer()
            {
                DataReceived messageToLinkLayer = new DataReceived(Message.Type.DATA);
                messageToLinkLayer.data = new byte[so.len];
                System.Array.Copy(so.buffer, messageToLinkLayer.data, so.len);
                //Send to Link Layer that we have received the entire telegram!!
                so.tcpIO.MsgQ.getQueueObject(QueueType.DFS13_LOW_LEVEL).Send(messageToLinkLayer, false);
            }
            /// <summary>
            /// Resets len, headerLen and the whole buffer before each frame, so no bytes from the
            /// previous frame remain.
            /// </summary>
            bool ReadHeader()
            {
                UInt16 headerLen = 0;
                int bytesReceived = 0;
                Byte[] buffer = new Byte[1];
                
                so.len = 0;
                so.headerLen = 0;
                Array.Clear(so.buffer, 0, so.buffer.Length);

                // ------------------------------------
                //Receive the First Byte...
                //Non-Time-out Mode...
                so.workSocket.ReceiveTimeout = INFINITE_TIMEOUT;
                try
                {
                    // Blocks with no time limit, because the link may stay idle between frames.
                    bytesReceived = so.workSocket.Receive(buffer, 1, SocketFlags.None);
                }
                catch (SocketException)
                {
                    so.errorReason = StateObject.ErrorReason.Receive;
                    return false;
                }
                //Zero byes receivred - remote has closed connection...
                if (bytesReceived == 0)
                {
                    so.errorReason = StateObject.ErrorReason.Receive;
                    return false;
                }

                // High byte comes first. Example: bytes 0x01 then 0x2C give 0x0100 | 0x2C = 300
                // body bytes.
                headerLen = (UInt16)(buffer[0] << 8);

                // ------------------------------------
                //Receive the Second Byte...
                //It must come in some time, let us apply some-more time...
                so.workSocket.ReceiveTimeout = INTERCHAR_TIMEOUT;       //Set it to seconds...
                try
                {
                    bytesReceived = so.workSocket.Receive(buffer, 1, SocketFlags.None);
                }
                catch (SocketException e)
                {
                    // The 1010 ms limit shows up as SocketError.TimedOut and is reported as
                    // Timeout; any other socket error is reported as Receive.
                    if (e.SocketErrorCode == SocketError.TimedOut)
                        so.errorReason = StateObject.ErrorReason.Timeout;
                    else
                        so.errorReason = StateObject.ErrorReason.Receive;
                    return false;
                }
                //Zero byes receivred - remote has closed connection...
                if (bytesReceived == 0)
                {
                    so.errorReason = StateObject.ErrorReason.Receive;
                    return false;
                }
                headerLen |= (UInt16)(buffer[0] & 0xFF);

                // Rejects lengths above 8192, the size of so.buffer, so ReadBody cannot write past
                // it; lengths 0 through 8192 are accepted.
                if (headerLen > so.buffer.Length)
                {
                    so.errorReason = StateObject.ErrorReason.MessageLength;
                    return false;
                }
                so.headerLen = headerLen;

                return true;
            }

            /// <summary>
            /// Reads one byte per Receive call until headerLen bytes are in so.buffer. The receive
            /// timeout is still the 1010 ms set for the second header byte, so each body byte must
            /// arrive within that gap of the previous one.
            /// </summary>
            bool ReadBody()
            {
                Byte[] buffer = new Byte[1];
                int bytesReceived;

                // With headerLen 0 the loop is skipped, and the empty body counts as a complete
                // frame.
                while (so.len < so.headerLen)
                {

                    try
                    {
                        bytesReceived = so.workSocket.Receive(buffer, 1, SocketFlags.None);
                    }
                    catch (SocketException e)
                    {
                        if (e.SocketErrorCode == SocketError.TimedOut)
                            so.errorReason = StateObject.ErrorReason.Timeout;
                        else
                            so.errorReason = StateObject.ErrorReason.Receive;
                        return false;
                    }
                    //Zero byes receivred - remote has closed connection...
                    if (bytesReceived == 0)
                    {
                        so.errorReason = StateObject.ErrorReason.Receive;
                        return false;
                    }
                    so.buffer[so.len++] = buffer[0];
                }

                return true;
            }
        }
        #endregion
    }
}
