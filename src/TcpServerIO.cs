/*
 * Serves terminal I/O over TCP with this side listening and one terminal connected at a time. The
 * TCP helper raises events; the handlers keep a single TerminalConnection, queue each received
 * payload as DataReceived on the low-level queue and report connects and timeouts to the
 * controller queue. Keep-alives are answered with an empty frame, and a one-second timer drops the
 * link when no traffic has come within LinkControlTimeout. Peer disconnects, timeouts and send
 * errors all go through SocketClose(false), which drops the connection and listens again, while
 * Close(true) shuts down for good. The constructor only wires events; Open starts listening.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Net.Security;
using static FENSAREX.BAXI.Message;

namespace FENSAREX.BAXI
{
    internal class TcpServerIO : TerminalIO
    {
        private const int WAIT_ON_SOCKET_CONNECT_IN_SECONDS = 10;
        private const int INTERCHAR_TIMEOUT = 1010;
        private const int INFINITE_TIMEOUT = 0;
        /// <summary>
        /// Seconds between timeout checks, so a dead link is noticed at most one interval after
        /// LinkControlTimeout runs out.
        /// </summary>
        private int TimerPolling = 1; //_THIS_VALUE_SHOULD_BE_DIVISIBLE_BY_ KeepAliveTimeout

        private FileAccessService _fileAccess;

        private TcpListener tcpServer;
        private TCP connectionListner;

        /// <summary>
        /// The one current connection: replaced on each connect, kept after a non-user close, set
        /// to null by Close(true).
        /// </summary>
        private TerminalConnection terminal;
        private Thread listenThread;

        private IPEndPoint localEndPoint;

        private int listenerPort;
        /// <summary>
        /// In seconds; compared with the time since the last traffic, and zero or less turns the
        /// check off.
        /// </summary>
        private int LinkControlTimeout;

        private System.Timers.Timer keepAliveTimer;
        /// <summary>
        /// Largest frame SendMessage builds, the two header bytes included.
        /// </summary>
        private int bufferSize;

        /// <summary>
        /// Gets the control commands for client connected and socket timeout.
        /// </summary>
        public MessageQueueNets _QODFS13Controller;
        /// <summary>
        /// Gets each incoming payload as a DataReceived message.
        /// </summary>
        public MessageQueueNets _QODFS13LowLevel;
        private System.Threading.Semaphore _semaphoreStateObject;

        /// <summary>
        /// Only creates the listener and hooks its four events; nothing listens until Open is
        /// called.
        /// </summary>
        public TcpServerIO(int SocketListenerPort, MessageQueueNets qoDFS13Controller, MessageQueueNets qoDFS13LowLevel, int LinkControlTimeout, FileAccessService fileAccess, int bufferSize)
        {
            this.bufferSize = bufferSize; 
            this.listenerPort = SocketListenerPort;
            this._QODFS13Controller = qoDFS13Controller;
            this._QODFS13LowLevel = qoDFS13LowLevel;
            this.LinkControlTimeout = LinkControlTimeout;
            this._fileAccess = fileAccess;
            this.connectionListner = new TCP(listenerPort, LinkControlTimeout, fileAccess);

            this.connectionListner.OnKeepAliveReceived += new TCP.KeepAliveReceived(ConnectionListner_OnKeepAliveReceived);
            this.connectionListner.OnTerminalConnected += new EventHandler<TerminalConnectedEventArgs>(ConnectionListner_OnTerminalConnected);
            this.connectionListner.OnTerminalDisconnected += new TCP.TerminalDisconnection(ConnectionListner_OnTerminalDisconnected);
            this.connectionListner.OnTerminalMessageReceived += new EventHandler<TerminalMessageReceivedEventArgs>(ConnectionListner_OnTerminalMessageReceived);
        }

        /// <summary>
        /// Called once per connection; SocketClose stops and unhooks the timer when the connection
        /// ends.
        /// </summary>
        private void StartTerminalKeepAliveTimer(int pollingInterval)
        {
            keepAliveTimer = new System.Timers.Timer();
            keepAliveTimer.Interval = pollingInterval * 1000; //_INTERVAL_IN_MILLISECONDS_
            keepAliveTimer.Elapsed += OnKeepAliveTimerTick;
            keepAliveTimer.Enabled = true;
        }

        private void OnKeepAliveTimerTick(Object source, ElapsedEventArgs e)
        {
            // While lastKeepAlive is null the check is skipped; in this class only incoming
            // messages and keep-alives set it. Example: timeout 30 with last traffic at second 100
            // times out on the first tick at second 130 or later.
            if (terminal.lastKeepAlive != null && LinkControlTimeout > 0)
            {
                if ((System.DateTime.UtcNow - terminal.lastKeepAlive.Value).TotalSeconds >= LinkControlTimeout)
                {
                    ControlCommand cc = new ControlCommand(ControlCommand.enCommand.SOCKET_TIMEOUT, UsrMsgType.ERROR);
                    _QODFS13Controller.Send(cc, false);
                    _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "KeepAlive Timeout ", Thread.CurrentThread.ManagedThreadId.ToString());
                    // A non-user close, so the listener starts again for the next connection.
                    Disconnect();
                }
            }
        }

        private void ConnectionListner_OnTerminalMessageReceived(object sender, TerminalMessageReceivedEventArgs e)
        {
            // Any message counts as traffic for the timeout, not only keep-alives.
            terminal.lastKeepAlive = DateTime.UtcNow;

            DataReceived dr = new DataReceived(Message.Type.DATA);
            // Copies just messageLength bytes into a new array, so the queued message doesn't
            // share the connection's buffer.
            dr.data = new byte[e.Terminal.messageLength];
            Array.Copy(e.Terminal.buffer, dr.data, e.Terminal.messageLength);
            _QODFS13LowLevel.Send(dr, false);
            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "OnTerminalMessageReceived ", Thread.CurrentThread.ManagedThreadId.ToString());
        }

        private void ConnectionListner_OnTerminalDisconnected(object sender, TerminalConnection args)
        {
            // A peer disconnect is handled as a non-user close, which starts listening again.
            Close(false);

            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "OnTerminalDisconnected ", Thread.CurrentThread.ManagedThreadId.ToString());
        }

        private void ConnectionListner_OnTerminalConnected(object sender, TerminalConnectedEventArgs args)
        {
            terminal = new TerminalConnection();
            terminal.remoteEndPoint = args.RemoteEndPoint;

            // Any worker that isn't a plain Socket is cast to SslStream; only the socket case sets
            // workSocket, which IsOpen, Connect and SendMessage rely on.
            if (args.Worker.GetType() == typeof(System.Net.Sockets.Socket))
            {
                terminal.workSocket = (Socket)args.Worker;
            }
            else
            {
                terminal.workStream = (SslStream)args.Worker;
            }
            terminal.daSentTimeStamp = DateTime.UtcNow;

            // Receiving runs on its own task so this handler returns at once.
            Task.Factory.StartNew(() =>  
            {
                connectionListner.StartReceiving(terminal);
                return 1;
            });
            StartTerminalKeepAliveTimer(TimerPolling);
            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "OnTerminalConnected ", Thread.CurrentThread.ManagedThreadId.ToString());
            
            // Sent last, once receiving and the timer are running.
            ControlCommand cc = new ControlCommand(ControlCommand.enCommand.SOCKET_CLIENT_CONNECTED, UsrMsgType.SOCKET_CLIENT_CONNECTED);
            _QODFS13Controller.Send(cc, false);
        }

        private void ConnectionListner_OnKeepAliveReceived(object sender, TerminalConnection args)
        {
            terminal.lastKeepAlive = DateTime.UtcNow;

            // The reply has length 0, so the frame is the two bytes 0x00 0x00 with no payload.
            byte[] KeepAliveData = new byte[1];
            SendMessage(KeepAliveData, 0);
            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "OnKeepAliveReceived ", Thread.CurrentThread.ManagedThreadId.ToString());
        }

        /// <summary>
        /// Opens nothing; like IsOpen it only reports whether the current socket is connected, and
        /// gives false when there is no connection or no socket.
        /// </summary>
        internal override Boolean Connect()
        {
            return terminal?.workSocket?.Connected ?? false;
        }

        internal override Boolean IsOpen()
        {
            return terminal != null && terminal.workSocket != null && terminal.workSocket.Connected;
        }

        /// <summary>
        /// The arguments are ignored and the port comes from the constructor. Listening starts on a
        /// background task, so true comes back before any client connects.
        /// </summary>
        internal override bool Open(int port, int baud, string deviceString)
        {

            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "SocketOpen ", Thread.CurrentThread.ManagedThreadId.ToString());

            Task.Factory.StartNew(() =>
            {
                connectionListner.StartListening();
                return 1;
            });
            
            _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), "SocketOpen And Listening Started", Thread.CurrentThread.ManagedThreadId.ToString());

            return true;
        }

        /// <summary>
        /// Frame is a two-byte big-endian length and then the payload, so length 300 gives the
        /// header 0x01 0x2C. A payload longer than bufferSize - 2 is cut to that length, and the
        /// header gives the cut length. Sends only over workSocket and returns false when there is
        /// none. true means a send was tried, even if it failed.
        /// </summary>
        internal override bool SendMessage(byte[] buf, int length)
        {
            if(length > bufferSize - 2)
            {
                length = bufferSize - 2;
                Console.WriteLine("<TcpServer warning=\"packet to big\">");
            }
            byte[] frame = new byte[length + 2];
            frame[0] = (byte)((length >> 8) & 0xff);
            frame[1] = (byte)(length & 0xff);
            // buf must hold at least length bytes, or Array.Copy throws.
            Array.Copy(buf, 0, frame, 2, length);
            if (terminal != null && terminal.workSocket != null)
            {
                        try
                        {
                            // Every frame, not just keep-alive replies, is hex-dumped at LogAlways
                            // level.
                            _fileAccess.WriteToLog(EnTraceLevel.LogAlways, BaxiLogFileNameSuffix.Link, DateTime.Now.TimeOfDay.ToString(), "Fire_OnKeepAlive   :: Send" + FileAccessService.HexDump(frame, true), Thread.CurrentThread.ManagedThreadId.ToString());
                            connectionListner.Send(terminal, frame, frame.Length);
                        }
                        catch (SocketException e)
                        {
                            _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "SendMessage  SocketException::" + e.Message, Thread.CurrentThread.ManagedThreadId.ToString());
                            _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "SendMessage  SocketException::" + e.StackTrace, Thread.CurrentThread.ManagedThreadId.ToString());
                            // A non-user close, so listening restarts after a send error.
                            Disconnect();

                        }
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Always returns true; SocketClose logs and swallows its own exceptions.
        /// </summary>
        internal override Boolean Close(Boolean bUserClose)
        {
            try
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl,
                       DateTime.Now.TimeOfDay.ToString(), $"Close - {bUserClose}", Thread.CurrentThread.ManagedThreadId.ToString());
                SocketClose(bUserClose);
                return true;
          
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same teardown as Close(false): the connection drops and listening restarts, exceptions
        /// are logged, and true is returned.
        /// </summary>
        internal override Boolean Disconnect()
        {
            try
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Disconnect ", Thread.CurrentThread.ManagedThreadId.ToString());
                SocketClose(false);
            }
            catch(Exception e)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Disconnect :: Exception :: " + e.ToString(), Thread.CurrentThread.ManagedThreadId.ToString());
            }

            return true;
        }

        /// <summary>
        /// With bUserClose true it stops accepting, unhooks the four handlers and nulls the
        /// listener and terminal, which ends this object's use. With false the handlers stay, the
        /// current connection is dropped and StartListening runs again.
        /// </summary>
        private void SocketClose(Boolean bUserClose = false)
        {
            try
            {
                if (connectionListner != null && bUserClose)
                {
                    connectionListner.StopAcceptingConnections(bUserClose);
                    connectionListner.OnKeepAliveReceived -= ConnectionListner_OnKeepAliveReceived;
                    connectionListner.OnTerminalConnected -= ConnectionListner_OnTerminalConnected;
                    connectionListner.OnTerminalDisconnected -= ConnectionListner_OnTerminalDisconnected;
                    connectionListner.OnTerminalMessageReceived -= ConnectionListner_OnTerminalMessageReceived;
                }

                // Matters for a non-user close: terminal stays set with its old lastKeepAlive, so
                // a running timer would keep finding a timeout and call Disconnect every tick.
                if (keepAliveTimer != null)
                {
                    keepAliveTimer.Stop();
                    keepAliveTimer.Elapsed -= OnKeepAliveTimerTick;
                }

                // Only a connection holding a socket or stream is handed to the listener's
                // Disconnect.
                if (terminal != null && (terminal.workSocket != null || terminal.workStream != null))
                {
                    _fileAccess.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), $"SocketClose - {bUserClose}", Thread.CurrentThread.ManagedThreadId.ToString());
                    if (connectionListner != null)
                    {
                        connectionListner.Disconnect(terminal, bUserClose);
                    }
                }

                if (!bUserClose)
                {
                    // if user does not close, restart listner instead
                    connectionListner.StartListening();
                }
                else
                {
                    connectionListner = null;
                    terminal = null;
                }
            }
            catch (Exception e)
            {
                _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "SocketClose :: Exception :: " + e.ToString(), Thread.CurrentThread.ManagedThreadId.ToString());
            }
        }

        /// <summary>
        /// Releases nothing; Close(true) is what shuts the listener down.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
