/*
 * Runs the host side of the link. A loop reads the host queue and sends each DATA message to the
 * host over a TCP client socket. It then reads back one length-prefixed response and forwards it
 * to the DFS 13 controller queue, and any failure is reported to that queue as a control or GUI
 * command. StartHost must run before the loop handles DATA, because it creates the socket wrapper
 * and sets the log service that the send and receive paths use. The connection opens on the first
 * send and opens again after a disconnect request or CLOSE. Stop ends the loop from another thread
 * by clearing the running flag and cancelling the blocked queue receive.
 */
using System;
using System.Threading;
using System.Net.Sockets;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Host state machine. 
    /// </summary>
    class HostSM
    {
        //The Host State message queue. A reference has to be passed in the constructor.
        private MessageQueueNets _QOHost;
        //The DFS 13 Controller has a message queue. A reference has to be passed in the constructor.
        private MessageQueueNets _QODFS13Controller;
        /// <summary>
        /// Socket wrapper created by StartHost. HandleSendToHostRequest connects it on demand and
        /// ReceiveHostResponse reads from it.
        /// </summary>
        private SocketIO _clientSocketIO;
        //Timer in ms to abort reception / application timeout
        public const int APPLICATION_TIMEOUT = 60000;

        
        //buffer size for TCP
        private int bufferSize;

        /// <summary>
        /// Scratch buffer that each PollReceive call fills with one read from the socket.
        /// </summary>
        private byte[] _receivebuffer;
        /// <summary>
        /// Collects all reads of one response, including the two-byte length prefix, each appended
        /// at offset totalReceiveLength. It is bufferSize long, so a response plus prefix longer
        /// than that makes Array.Copy throw, and control ends in the catch path.
        /// </summary>
        private byte[] _receivebufferTotal;

        //holds the value for Receive Timeout in Milliseconds 
        private static int _recTimeoutInMilliSeconds { get; set; }

        //To wrap raw data around a log reference
        private FileAccessService _fileAccessHost;

        //To stop the inner infinite loop
        private bool bRunning;

        //convenience property for timeout value
        public static int TimeoutInMilliSeconds
        {
            get
            {
                return _recTimeoutInMilliSeconds;
            }

            set
            {
                _recTimeoutInMilliSeconds = value;
            }
        }

        /// <summary>
        /// Constructor. Holds references to the Incoming and Outgoing Message Queues.
        /// </summary>
        public HostSM(MessageQueueNets qoHost, MessageQueueNets qoDFS13Controller, int bufferSize)
        {
            // The catch in ReceiveHostResponse reuses this size when it replaces the collecting
            // buffer.
            this.bufferSize = bufferSize;
            _receivebuffer = new byte[bufferSize];
            _receivebufferTotal = new byte[bufferSize];

            _QOHost = qoHost;
            _QODFS13Controller = qoDFS13Controller;
        }

        /// <summary>
        /// Only stores settings and builds the SocketIO object. No connection is made here;
        /// HandleSendToHostRequest connects on the first DATA message.
        /// </summary>
        internal void StartHost(int port, string ipAddress, int receiveTimeout, FileAccessService fileAccessHost,
            String profile = null)
        {
            _fileAccessHost = fileAccessHost;
            TimeoutInMilliSeconds = receiveTimeout;
            _recTimeoutInMilliSeconds = receiveTimeout;

            _clientSocketIO = new SocketIO(port, ipAddress, bufferSize);            
        }

        /// <summary>
        /// Internal function to close the host socket connection.
        /// </summary>
        internal void StopHostSM()
        {
            //Close down the socket
            if (_clientSocketIO != null)
                _clientSocketIO.SocketClose();
        }

        /// <summary>
        /// A helper function to send a control message to the controller.
        /// </summary>
        private void ReportToController(ControlCommand.enCommand cmd)
        {
            // Every report carries the ERROR user message type, whatever the command.
            ControlCommand comCmd = new ControlCommand(cmd, Message.UsrMsgType.ERROR);
            _QODFS13Controller.Send(comCmd, false);
        }

        /// <summary>
        /// Returns true only when the whole frame went out, and only then does the caller wait for
        /// a response. If not connected it tries Connect once and reports HOST_CONNECT_FAILED on
        /// failure. A short send, for example 40 of 50 bytes, reports HOST_SEND_FAIL. In every case
        /// the trace log records the byte count, which is 0 when no connection was made.
        /// </summary>
        private bool HandleSendToHostRequest(DataReceived dataToHost)
        {
            bool bRet = false;
            bool isConnected = _clientSocketIO.isConnected();

            int bytesSent = 0;

            if (!isConnected)
            {
                isConnected = _clientSocketIO.Connect();
            }
            if (isConnected)
            {
                // The receive timeout also serves as the send timeout.
                bytesSent = _clientSocketIO.Send(dataToHost.data, _recTimeoutInMilliSeconds);
                if (bytesSent == dataToHost.data.Length)
                {
                    bRet = true;
                }
                else
                {
                    //Failed to send the complete message: timeout or network problems
                    ReportToController(ControlCommand.enCommand.HOST_SEND_FAIL);
                }
            }
            else
            {
                ReportToController(ControlCommand.enCommand.HOST_CONNECT_FAILED);
            }
            _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace,
                                BaxiLogFileNameSuffix.Host,
                                DateTime.Now.TimeOfDay.ToString(),
                                "<HostSM.HandleSendToHostRequest sentBytes=\"" + bytesSent.ToString() + "\">",
                                Thread.CurrentThread.ManagedThreadId.ToString(),
                                false);
            return bRet;
        }

        /// <summary>
        /// Receive the Host response and build the frame. 
        /// Send it to the controller.
        /// </summary>
        private void ReceiveHostResponse()
        {
            try
            {
                // Each frame starts with a two-byte big-endian length that does not count itself.
                // The loop reads until it holds that length plus 2, or until a read returns 0 or
                // less.
                int bytesReceived = 0;
                int totalReceiveLength = 0;
                int hostPackageLength = 0;

                //Receive data part by part
                do
                {
                    bytesReceived = _clientSocketIO.PollReceive(ref _receivebuffer, _recTimeoutInMilliSeconds);
                    // The two length bytes may come in separate reads.
                    if (totalReceiveLength < 2 && totalReceiveLength + bytesReceived >= 2)
                    {
                        // The two prefix bytes may arrive in separate reads. If the first read
                        // returns 1 byte, that byte is already at _receivebufferTotal[0], and the
                        // next read's low byte sits at _receivebuffer[1 - 1]. Example: prefix
                        // bytes 0x01 0x2C give 256 + 44 = 300, so the loop stops once 302 bytes
                        // are held.
                        hostPackageLength = (totalReceiveLength == 0 ? _receivebuffer[0] : _receivebufferTotal[0]) << 8;
                        hostPackageLength += _receivebuffer[1 - totalReceiveLength] & 0xff;
                        _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace,
                                        BaxiLogFileNameSuffix.Host,
                                        DateTime.Now.TimeOfDay.ToString(),
                                        "<HostSM.ReceiveHostResponse hostPacketSize=\"" + hostPackageLength.ToString() + "\">",
                                        Thread.CurrentThread.ManagedThreadId.ToString(),
                                        false);
                    }
                    // Appends this read after the bytes already held.
                    Array.Copy(_receivebuffer, 0, _receivebufferTotal, totalReceiveLength, bytesReceived);
                    totalReceiveLength += bytesReceived;
                    _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace,
                                        BaxiLogFileNameSuffix.Host,
                                        DateTime.Now.TimeOfDay.ToString(),
                                        "<HostSM.ReceiveHostResponse receiveLengthTotal=\"" + totalReceiveLength.ToString() + "\">",
                                        Thread.CurrentThread.ManagedThreadId.ToString(),
                                        false);
                }
                while (bytesReceived > 0 && totalReceiveLength < hostPackageLength + 2);

                // Forwards only when the full frame arrived and the stated length is above 2.
                // Otherwise, for example when the first read returns 0 and the length stays 0, it
                // reports HOST_NO_RESPONSE, but only if no other message is waiting in the host
                // queue.
                if (totalReceiveLength >= hostPackageLength + 2  &&  hostPackageLength > 2)
                {
                    DataReceived dataReceived = new DataReceived(Message.Type.DATA);

                    // The forwarded copy is exactly totalReceiveLength bytes, prefix included.
                    // That can be more than the stated length plus 2 if the last read brought
                    // extra bytes.
                    dataReceived.data = new byte[totalReceiveLength];
                    Array.Copy(_receivebufferTotal, 0, dataReceived.data, 0, totalReceiveLength);
                    _fileAccessHost.WriteToLog(EnTraceLevel.LogTrace,
                                        BaxiLogFileNameSuffix.Host,
                                        DateTime.Now.TimeOfDay.ToString(),
                                        "<HostSM.ReceiveHostResponse.QueueType.DFS13_CONTROLLER.Send \">",
                                        Thread.CurrentThread.ManagedThreadId.ToString(),
                                        false);
                    _QODFS13Controller.Send(dataReceived, false);
                }
                else if (_QOHost.NumberOfMessagesInQueue() == 0)
                {
                    ReportToController(ControlCommand.enCommand.HOST_NO_RESPONSE);
                }
            }
            catch (Exception hrexp)
            {
                // The log service stays null until StartHost has run.
                if (_fileAccessHost != null)
                {
                    _fileAccessHost.WriteToLog(EnTraceLevel.LogError,
                                    BaxiLogFileNameSuffix.Host,
                                    DateTime.Now.TimeOfDay.ToString(),
                                    hrexp.Message,
                                    Thread.CurrentThread.ManagedThreadId.ToString(),
                                    false);
                    _fileAccessHost.WriteToLog(EnTraceLevel.LogError,
                                    BaxiLogFileNameSuffix.Host,
                                    DateTime.Now.TimeOfDay.ToString(),
                                    hrexp.StackTrace,
                                    Thread.CurrentThread.ManagedThreadId.ToString(),
                                    false);
                }
                //assume data received was corrupt so drop it
                _receivebufferTotal = new byte[bufferSize];
                // Drops any partial frame by giving the collecting buffer a fresh array. It then
                // asks the controller to inject an ECR message instead of reporting
                // HOST_NO_RESPONSE.
                SendHostErrorToEcr();
            }
        }

        /// <summary>
        /// In case of network error, send a message back to ECR
        /// </summary>
        private void SendHostErrorToEcr()
        {
            // Only queues a GUICMD_INJECTED_ECR_MSG command to the controller; building what
            // reaches the ECR is left to the controller.
            GuiCommand cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_INJECTED_ECR_MSG);

            _QODFS13Controller.Send(cmd, false);
        }

        /// <summary>
        /// Stop the infinite loop
        /// </summary>
        internal void Stop()
        {
            // The flag is tested only between messages, so the pending queue receive is cancelled
            // as well to free a loop blocked in Receive.
            bRunning = false;
            _QOHost.CancelReceiving();
        }

        /// <summary>
        /// The repeating state machine loop.
        /// </summary>
        internal void DoMainHostSMLoop()
        {
            Message msg = null;
            
            // Runs on the calling thread until Stop clears bRunning. DATA is handled inline, so
            // the next queued message waits until the host response has been read or given up. A
            // ThreadAbortException ends the loop quietly through the catch below.
            bRunning = true;
            try
            {
                //As long as this mainloop needs to run
                while (bRunning)
                {
                    // Passes -1 as the timeout; msg is filled by reference.
                    _QOHost.Receive("HostSM.DoMainHostSMLoop", ref msg, -1);

                    switch (msg.MsgType)
                    {
                        case Message.Type.DATA:
                            {
                                DataReceived dataToHost = (DataReceived)msg;
                                // A response is awaited only after a complete send.
                                if (HandleSendToHostRequest(dataToHost))
                                    ReceiveHostResponse();
                            }
                            break;

                        case Message.Type.CONTROL_COMMAND:
                            ControlCommand controlCommand = (ControlCommand)msg;
                            // Other control commands are ignored. After this close, the next DATA
                            // message reconnects through HandleSendToHostRequest.
                            if (controlCommand.ctrlCmd == ControlCommand.enCommand.HOST_DISCONNECT_REQ)
                            {
                                _clientSocketIO.SocketClose();
                            }
                            break;

                        case Message.Type.CLOSE:
                            // CLOSE only closes the socket; the loop keeps running until Stop.
                            StopHostSM();
                            break;

                        default:
                            Error.Fatal("DoMainHostSMLoop unknown message.");
                            break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                //do nothing, cancel the thread has arrived.
            }
        }
    }
}
