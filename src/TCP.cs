using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Describes a terminal.  Saved
    /// within the TCP as state information.
    /// Therefore, IP and port # are the
    /// only data stored with which to identify
    /// a terminal.
    /// </summary>
    public class TerminalConnection : IDisposable
    {
        /// <summary>
        /// Socket it listens on.
        /// </summary>
        public Socket listner;
        /// <summary>
        /// Socket it interacts with the client using.
        /// </summary>
        public Socket workSocket;
        /// <summary>
        /// Stream object that the socket can talk to.
        /// </summary>
        public SslStream workStream;
        /// <summary>
        /// Identifier used as a prefix on the file name.
        /// This is initial an empty string, but it is
        /// set when the DFS13 message LDD 101 is received.
        /// </summary>
        public string terminalId = string.Empty;
        /// <summary>
        /// Determines whether the first piece
        /// of the DFS 13 message has been received.  The first piece
        /// is the two byte message length.
        /// </summary>
        public bool messageLengthReceived;
        /// <summary>
        /// Last time a keepAlive received
        /// </summary>
        public DateTime? lastKeepAlive;
        /// <summary>
        /// IP:port associated with the client socket.
        /// </summary>
        public string remoteEndPoint = string.Empty;

        public DateTime? daSentTimeStamp = null;
        /// <summary>
        /// Buffer area used to receive DFS13 message into.
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// Message length defined in the first 2 bytes.
        /// </summary>
        public int messageLength;
        /// <summary>
        /// Length of message actually received for error handling
        /// purposes.
        /// </summary>
        public int bytesReceived;
        public bool isDisposed;
        public StringBuilder sb = new StringBuilder();

        public bool isPendingJsonResponse;
        public bool isPendingTldResponse;


        /// <summary>
        /// The buffer starts sized for the two-byte length prefix. ReceiveCallback later swaps it
        /// for one of the body length, and back to two.
        /// </summary>
        public TerminalConnection(int messageLength = 2)
        {
            this.buffer = new byte[messageLength];
            this.bytesReceived = 0;
            this.messageLength = messageLength;
            this.isPendingJsonResponse = false;
            this.isPendingTldResponse = false;
        }

        public void Dispose()
        {
            if (this.isDisposed)
                return;
            Dispose(true);

            // This object will be cleaned up
            // by the Dispose method. Therefore,
            // you should call GC.SupressFinalize
            // to take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Must match the begin call made in StartReceiving: the stream when workStream is set, the
        /// socket otherwise. A disposed connection returns 0, which ReceiveCallback treats as a
        /// disconnect.
        /// </summary>
        public int EndReceive(IAsyncResult ar)
        {
            if (isDisposed)
            {
                return 0;
            }

            if (this.workStream == null)
            {
                return this.workSocket.EndReceive(ar);
            }
            else
            {
                return this.workStream.EndRead(ar);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            // isDisposed is set first so that the finalizer and repeated calls return early.
            isDisposed = true;

            // called for deterministic calls, not the finalizer.
            if (disposing)
            {
                // The strings are reset only on an explicit Dispose. The socket and stream are
                // disposed on either path.
                terminalId = string.Empty;
                remoteEndPoint = string.Empty;
            }

            // clean up unmanaged resources

            if (workSocket != null)
            {
                workSocket.Dispose();
                workSocket = null;
            }

            if (workStream != null)
            {
                workStream.Dispose();
                workStream = null;
            }
        }

        ~TerminalConnection()
        {
            Dispose(false);
        }
    }

    public class TerminalMessageReceivedEventArgs : EventArgs
    {
        public byte[] Message { get; set; }
        public TerminalConnection Terminal { get; set; }

        public TerminalMessageReceivedEventArgs(TerminalConnection terminal, byte[] message)
        {
            this.Terminal = terminal;
            this.Message = message;
        }
    }

    public class TerminalConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// IP:port associated with the client socket.
        /// </summary>
        public string RemoteEndPoint { get; set; }
        /// <summary>
        /// AcceptCallback assigns either the accepted Socket or an SslStream wrapping it, so
        /// subscribers must check the type.
        /// </summary>
        public Object Worker { get; set; }
    }

    /// <summary>
    /// This utility class implements TCP
    /// functionality for the Baxi software.
    /// </summary>
    public class TCP
    {
        /// <summary>
        /// Flag used to determine if still running and
        /// accepting connections.
        /// </summary>
        private bool running;
        public event EventHandler<TerminalConnectedEventArgs> OnTerminalConnected;

        /// <summary>
        /// Raised from both receive and send failures, so a handler can see the same connection
        /// more than once.
        /// </summary>
        public delegate void TerminalDisconnection(object sender, TerminalConnection args);
        public event TerminalDisconnection OnTerminalDisconnected;

        public event EventHandler<TerminalMessageReceivedEventArgs> OnTerminalMessageReceived;

        /// <summary>
        /// Raised when a frame's length prefix is zero.
        /// </summary>
        public delegate void KeepAliveReceived(object sender, TerminalConnection args);
        public event KeepAliveReceived OnKeepAliveReceived;
        /// <summary>
        /// Port to listen on for new connections.
        /// </summary>
        private int listenerPort;
        /// <summary>
        /// Link Control timeout in seconds
        /// </summary>
        private int linkControlTimeout;

        private FileAccessService _fileAccess;

        /// <summary>
        /// Null selects plain TCP in AcceptCallback. Otherwise accepted sockets are wrapped in an
        /// SslStream.
        /// </summary>
        private readonly X509Certificate2 serverCertificate;
        /// <summary>
        /// Signals to blocked thread that it can continue
        /// accepting connections.
        /// </summary>
        private readonly System.Threading.ManualResetEvent allDone = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Without a certificate, accepted connections use plain TCP.
        /// </summary>
        public TCP(int listenerPort, int linkControlTimeout, FileAccessService fileAccessService)
        {
            running = true;
            this.listenerPort = listenerPort;
            this.linkControlTimeout = linkControlTimeout;
            _fileAccess = fileAccessService;
        }

        public TCP(int listenerPort, int linkControlTimeout, FileAccessService fileAccessService, X509Certificate2 serverCertificate)
        {
            running = true;
            this.listenerPort = listenerPort;
            this.linkControlTimeout = linkControlTimeout;
            _fileAccess = fileAccessService;
            this.serverCertificate = serverCertificate;
        }

        /// <summary>
        /// Procedure used to stop accepting connections.
        /// </summary>
        public void StopAcceptingConnections(bool bUserClose)
        {
            //Should signal the ASync listner to break out...
            if (bUserClose)
                running = false;
            // Releases the WaitOne in AcceptListner, after which StartListening disposes the
            // listener socket. Only a user close clears running, which makes AcceptCallback return
            // before EndAccept.
            allDone.Set();
        }

        /// <summary>
        /// Method used to start listening on the supplied port.
        /// </summary>
        public void StartListening()
        {
            // Set up a TCP/IP endpoint
            // Bind the socket to the port and listen
            IPAddress ipAddress = IPAddress.Any;
            // IPAddress.Any binds to all local IPv4 interfaces.
            IPEndPoint tcpEndPoint = new IPEndPoint(ipAddress, listenerPort);

            // AcceptListner blocks until one connection is accepted or StopAcceptingConnections
            // signals. The using block then disposes the listener, so each call serves at most one
            // accept.
            try
            {
                // Create a TCP/IP socket
                using (Socket tcpListner = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp))
                {
                    if (IsTcpListnerNotActive())
                    {
                        tcpListner.Bind(tcpEndPoint);
                        // Up to 100 pending connections are queued before being accepted.
                        tcpListner.Listen(100);
                    }
                    else
                    {
                        _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "tcpListner is Active", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                    }

                    // Start an asynchronous socket to listen for connections.
                    AcceptListner(tcpListner);
                }
            }
            catch (Exception ex)
            {
                // Called here for its logging of connections on the port. The returned state is
                // not used.
                TcpConnectionStatus(listenerPort);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "StartListening Exception::" + ex.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "StartListening Exception::" + ex.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                
            }
        }

        /// <summary>
        /// True when no listener uses the port, or when the first connection found on the port is
        /// Closing, Closed, TimeWait or Unknown. Unknown is also what comes back when no connection uses the
        /// port.
        /// </summary>
        private bool IsTcpListnerNotActive()
        {
            if (!IsTcpListnerActive(listenerPort))
            {
                return true;
            }

            TcpState tcpConnectionStatus = TcpConnectionStatus(listenerPort);
            

            if (tcpConnectionStatus == TcpState.Closing || tcpConnectionStatus == TcpState.Closed || tcpConnectionStatus == TcpState.TimeWait || tcpConnectionStatus == TcpState.Unknown)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method used to create a new thread and allow it to
        /// accept connections
        /// </summary>
        /// <param name="listener"></param>
        public void AcceptListner(Socket listener)
        {
            // Reset before BeginAccept so that a Set left over from an earlier round cannot
            // release WaitOne before this accept completes.
            allDone.Reset();
            listener.BeginAccept(
               new AsyncCallback(AcceptCallback),
               listener);
            allDone.WaitOne();
        }

        /// <summary>
        /// Method is called when a new socket connection has been established.
        /// </summary>
        /// <param name="ar"></param>
        public void AcceptCallback(IAsyncResult ar)
        {
            Socket workSocket = null;
            try
            {
                //In case there is no one listen...
                if (!running)
                {
                    _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "AcceptCallback::this.running is false", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                    return;
                }

                // Get the socket that handles the client request.
                workSocket = ((Socket)ar.AsyncState).EndAccept(ar);
                // Socket.ReceiveTimeout is in milliseconds and governs only synchronous Receive
                // calls.
                workSocket.ReceiveTimeout = this.linkControlTimeout;

                //Let the thread continue accepting connections
                allDone.Set();

                //maybe while we were blocked we received a shutdown signal to
                //stop the server?
                if (!running)
                {
                    // running is checked again because a stop may have arrived while the accept
                    // was pending. The accepted socket is then disposed without raising
                    // OnTerminalConnected.
                    workSocket.Dispose();
                    return;
                }

                //Otherwise create our terminal object and save it.

                IPEndPoint client = (IPEndPoint)workSocket.RemoteEndPoint;
                
                // Formatted as address, colon, port, the same form as
                // TerminalConnection.remoteEndPoint.
                var args = new TerminalConnectedEventArgs()
                {
                    RemoteEndPoint = $"{client.Address?.ToString()}:{client.Port.ToString()}"
                };

                if (this.serverCertificate != null)
                {
                    //Create the SSL Stream
                    try
                    {
                        // The NetworkStream owns the socket and the SslStream does not leave it
                        // open, so disposing the SslStream also closes the socket.
                        var sslStream = new SslStream(
                                               new NetworkStream(workSocket, true),
                                               false, 
                                               new RemoteCertificateValidationCallback(ValidateRemoteCertificate), 
                                               null);

                        args.Worker = sslStream;
                        // AuthenticateAsServerCallback raises OnTerminalConnected once the handshake is done.
                        sslStream.BeginAuthenticateAsServer(this.serverCertificate, AuthenticateAsServerCallback, args);
                    }
                    catch (Exception se)
                    {
                        _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "AcceptCallback Exception::" + se.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                        _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "AcceptCallback Exception::" + se.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                        workSocket.Dispose();
                    }
                    return;
                }
                else
                {
                    args.Worker = workSocket;
                }
                args.Worker = workSocket;
                FireTerminalConnectedEvent(args);
                
            }
            catch (Exception ex)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "AcceptCallback-Exception::" + ex.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "AcceptCallback-Exception::" + ex.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }
        }

        /// <summary>
        /// Looks at every active listener on the machine, on any address and from any process, not
        /// only this one.
        /// </summary>
        private bool IsTcpListnerActive(int port)
        {
            bool result = false;
            // Evaluate current system TCP connections.
            var listenersOnPort = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(endPoint => endPoint.Port == port).ToList();
            if (listenersOnPort.Count > 0)
            {
                result = true;
            }

            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), $"IsTcpListnerActive:: {result} Port:: {port}" , System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);

            return result;
        }

        /// <summary>
        /// Logs every connection whose local port matches and returns the state of the first.
        /// ToList never yields null, so an empty list gives Unknown.
        /// </summary>
        private TcpState TcpConnectionStatus(int port)
        {
            TcpConnectionInformation[] tcpConnInformationList = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
            TcpState tcpStateInfo = TcpState.Unknown;

            List<TcpConnectionInformation> connectionsOnPort = tcpConnInformationList.Where(tcpConn => tcpConn.LocalEndPoint.Port == port).ToList();

            if (connectionsOnPort != null && connectionsOnPort.Count > 0)
            {
                foreach (var v in connectionsOnPort)
                {
                    string msg = "TcpConnectionInformation ::: " + v.LocalEndPoint.ToString() + " : " + v.RemoteEndPoint.ToString() + " - " + v.State.ToString();

                    _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "TcpConnectionStatus ::" + msg, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                }

                TcpConnectionInformation firstConnection = connectionsOnPort.FirstOrDefault();
                if (firstConnection != null)
                {
                    tcpStateInfo = firstConnection.State;
                }
            }
            else {

                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "TcpConnectionInformationList is null or empty", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
            }

            return tcpStateInfo;
        }

        private void AuthenticateAsServerCallback(IAsyncResult ar)
        {
            var args = (TerminalConnectedEventArgs)ar.AsyncState;
            SslStream sslStream = (SslStream)args.Worker;

            try
            {
                sslStream.EndAuthenticateAsServer(ar);
                FireTerminalConnectedEvent(args);
            }
            catch (System.Exception se)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Authenticate Exception::" + se.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Authenticate Exception::" + se.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                // The stream owns the socket, so this releases both.
                sslStream.Dispose();
            }
        }

        private bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // If no PolicyErrors - valid certificate: All Good!
            // No more checks are required.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            if(Environment.GetEnvironmentVariable("CLOUDAGENT_LINKLAYER_TLS_ALLOW_INVALID") == "true")
            {
                return true;
            }

            return false;
        }

        private void FireTerminalConnectedEvent(TerminalConnectedEventArgs args)
        {
            if (OnTerminalConnected != null) OnTerminalConnected(this, args);
        }

        /// <summary>
        /// Procedure used to initiate the process of waiting for
        /// data to be received.  Once the DFS13 message is received,
        /// it is passed to the object that has subscribed
        /// to the OnTerminalMessageReceived event via the
        /// TCP class.
        /// </summary>
        /// <param name="connection"></param>
        public void StartReceiving(TerminalConnection connection)
        {
            try
            {
                if (connection.workStream != null)
                {
                    // Reads the rest of the piece into the buffer after the bytesReceived bytes
                    // already there. ReceiveCallback keeps the buffer the size of the piece.
                    connection.workStream.BeginRead(connection.buffer, connection.bytesReceived, connection.buffer.Length - connection.bytesReceived, ReceiveCallback, connection);
                }
                else
                {
                    connection.workSocket.BeginReceive(connection.buffer, connection.bytesReceived, connection.buffer.Length - connection.bytesReceived,
                   SocketFlags.None, ReceiveCallback, connection);
                }

            }catch(System.Exception se)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "StartReceiving Exception::" + se.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "StartReceiving Exception::" + se.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);

                // A read that cannot be started is reported as a disconnect.
                if (this.OnTerminalDisconnected != null)
                {
                    this.OnTerminalDisconnected(this, connection);
                }
            }
        }

        /// <summary>
        /// Method called when message has been received.
        /// First two received bytes are the length of the message.
        /// This allows proper framing of the rest of the message that
        /// gets received.
        /// </summary>
        /// <param name="ar"></param>
        private void ReceiveCallback(IAsyncResult ar)
        {
            TerminalConnection connection = (TerminalConnection)ar.AsyncState;

            try
            {
                //Bail out if someone turned us off...
                if (!running)
                    return;

                // A stopped TCP returns before ending the read, so no further read is started and
                // no disconnect is raised for this connection.
                int bytesRead = connection.EndReceive(ar);

                // Zero bytes means the peer closed the connection or the connection was already
                // disposed. Either case is reported as a disconnect.
                if (bytesRead > 0)  //healthy
                {
                    connection.bytesReceived += bytesRead;

                    // A piece is complete once bytesReceived reaches messageLength. That is 2
                    // while waiting for the prefix and the body length afterwards.
                    if (connection.bytesReceived >= connection.messageLength)
                    {
                        if (!connection.messageLengthReceived)
                        {
                            // The prefix is big-endian. On a little-endian host the two-byte
                            // buffer is reversed so BitConverter reads it correctly: 0x01 0x2C
                            // becomes 0x2C 0x01 and yields 300.
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(connection.buffer);
                            //Get the number of bytes in the frame.
                            int len = BitConverter.ToUInt16(connection.buffer, 0);

                            // A zero length is a keep-alive. It has no body, so the connection
                            // stays in prefix mode with a 2-byte buffer.
                            if (len != 0)
                            {
                                connection.messageLengthReceived = true;
                                connection.messageLength = len;
                                
                            }
                            else
                            {
                                this.FireKeepAliveReceivedEvent(connection);
                                connection.messageLengthReceived = false;
                                connection.messageLength = 2;
                            }

                        }
                        else
                        {
                            // The whole buffer is the frame body, since it was sized from the
                            // length prefix.
                            FireDfs13ReceivedEvent(connection, connection.buffer);
                            connection.messageLengthReceived = false;
                            connection.messageLength = 2;

                        }

                        connection.bytesReceived = 0;
                        // A new array is allocated for every piece because the previous one was
                        // handed to the message subscriber and must not be overwritten by the next
                        // read.
                        connection.buffer = new byte[connection.messageLength];
                        StartReceiving(connection);
                    }
                    else
                    {
                        StartReceiving(connection);
                    }
                }
                else
                {
                    //no data received, something bad happened,
                    if (this.OnTerminalDisconnected != null)
                    {
                        this.OnTerminalDisconnected(this, connection);
                    }
                }
            }
            //Handles disconnect by terminal
            catch(System.Exception se)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "ReceiveCallback Exception::" + se.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "ReceiveCallback Exception::" + se.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);

                if (this.OnTerminalDisconnected != null)
                {
                    this.OnTerminalDisconnected(this, connection);
                }
            }
        }

        /// <summary>
        /// Calls any subscribers on the OnKeepAliveReceived event.
        /// </summary>
        /// <param name="connection"></param>
        private void FireKeepAliveReceivedEvent(TerminalConnection connection)
        {
            if (this.OnKeepAliveReceived != null)
            {
                this.OnKeepAliveReceived(this, connection);
            }
        }
        /// <summary>
        /// Calls any subscribers on the OnTerminalMessageReceived event.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="buffer"></param>
        private void FireDfs13ReceivedEvent(TerminalConnection connection, byte[] buffer)
        {
            if (this.OnTerminalMessageReceived != null)
            {
                this.OnTerminalMessageReceived(this, new TerminalMessageReceivedEventArgs(connection, buffer));
            }
        }

        /// <summary>
        /// Two byte header containing the message length.
        /// Added with the .High byte first to get the
        /// correct byte order for the terminal link.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static byte[] WrapMessage(byte[] message)
        {
            //Two byte header whose value is the number of bytes in the telegram.
            byte[] header = BitConverter.GetBytes((short)message.Length);

            //Do we need to reorder for little endian machine
            if (BitConverter.IsLittleEndian)
                Array.Reverse(header);

            //Create a buffer large enough for the header
            //and message
            byte[] wrappedMessage = new byte[header.Length + message.Length];

            //Copy the header into the buffer
            header.CopyTo(wrappedMessage, 0);

            //Copy the message, after the header, into the buffer
            message.CopyTo(wrappedMessage, header.Length);
            // A 300-byte message gives 302 bytes beginning 0x01 0x2C. The short cast keeps the low
            // 16 bits, so lengths up to 65535 encode correctly and longer ones wrap.
            return wrappedMessage;
        }

        private static byte[] StringToByteArray(String hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            for (int i = 0; i < numChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Start the send process for a message that was received
        /// from the LL and needs sent to a terminal.
        /// </summary>
        /// <param name="terminal"></param>
        /// <param name="data"></param>
        public void Send(TerminalConnection terminal, byte[] data, int length)
        {
            // The TLS path writes all of data, while the plain path writes only its first length
            // bytes. Any failure to start the write is reported as a disconnect.
            try
            {
                if (terminal.workStream != null)
                {
                   terminal.workStream.BeginWrite(data, 0, data.Length, SendCallback, terminal);
                }
                else
                {
                    terminal.workSocket.BeginSend(data, 0, length, SocketFlags.None, SendCallback, terminal);
                }

            }catch(System.Exception se)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Sending Exception::" + se.Message, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Sending Exception::" + se.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                //We could have a disconnect when we are trying to send.  Get
                //the terminal out of the collection if it is still there.
                if (this.OnTerminalDisconnected != null)
                {
                    this.OnTerminalDisconnected(this, terminal);
                }
            }
        }

        /// <summary>
        /// Completes the write. A failure is logged and reported as a disconnect.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            TerminalConnection connection = (TerminalConnection)ar.AsyncState;

            try
            {
                if (connection.workStream != null)
                {
                    connection.workStream.EndWrite(ar);
                }
                else
                {
                    connection.workSocket.EndSend(ar);
                }

            }catch(System.Exception se)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "SendCallback::" + se.StackTrace, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(), false);
                if (this.OnTerminalDisconnected != null)
                {
                    this.OnTerminalDisconnected(this, connection);
                }
            }
        }

        /// <summary>
        /// bUserClose also clears running for the whole TCP, so pending receive and accept
        /// callbacks stop. A Shutdown that fails after a peer reset, or a workSocket already nulled
        /// by Dispose (a second call, or a TLS connection), still ends in Dispose.
        /// </summary>
        public void Disconnect(TerminalConnection terminalConnection, bool bUserClose)
        {
            if (bUserClose)
                running = false;
            //Disconnect the socket from the client and release its resources.
            try
            {
                terminalConnection.workSocket?.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException) { }
            terminalConnection.workSocket?.Close(0);
            terminalConnection.Dispose();
        }

    }
}
