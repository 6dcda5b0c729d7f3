/*
 * Implements a TerminalIO with no physical port. Outgoing frames and disconnect requests go to
 * event subscribers together with the terminal id, and incoming bytes come in through
 * SendToLinkLayer, which wraps them as DATA messages on the low-level queue. Connect, Open and
 * Close report success without doing anything, and IsOpen asks the OnIsOpenDelegate subscriber.
 * Dispose clears the queue, the file service and every handler.
 */
using System;
using System.Threading;

namespace FENSAREX.BAXI
{
    internal class DelegateIO : TerminalIO
    {
        /// <summary>
        /// Passed to every handler call; SetTerminalId changes it for later calls.
        /// </summary>
        private string _terminalId;
        private FileAccessService _fileAccessService;

        public MessageQueueNets QODFS13LowLevel;
        public event SendMessageToTerminalEventHandler OnSendMessageToTerminal;
        public event IsOpenDelegateEventHandler OnIsOpenDelegate;
        public event DisconnectTerminalEventHandler OnCoreDisconnectTerminal;

        internal DelegateIO(string termId, MessageQueueNets qoDFS13LowLevel, FileAccessService fileService)
        {
            this._terminalId = termId;
            this._fileAccessService = fileService;
            this.QODFS13LowLevel = qoDFS13LowLevel;
        }

        internal void SetTerminalId(string termId)
        {
            this._terminalId = termId;
        }

        internal override bool Connect()
        {
            return true;
        }

        internal override bool Open(int port, int baud, string deviceString)
        {
            return true;
        }

        /// <summary>
        /// Returns true even when no handler is attached. An exception from the handler is logged
        /// with the thread id and turned into false instead of propagating.
        /// </summary>
        internal override bool SendMessage(byte[] buf, int length)
        {
            try
            {
                if (OnSendMessageToTerminal != null)
                {
                    OnSendMessageToTerminal(_terminalId, buf, length);
                }

                return true;
            }
            catch (Exception e)
            {
                _fileAccessService.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Bax,
                                              DateTime.Now.TimeOfDay.ToString(), e.Message,
                                              Thread.CurrentThread.ManagedThreadId.ToString(), false);
                return false;
            }
        }

        internal override bool Close(bool bUserClose)
        {
            return true;
        }

        /// <summary>
        /// Follows the same pattern as SendMessage: true without a handler, false with a logged
        /// error if the handler throws.
        /// </summary>
        internal override bool Disconnect()
        {
            try
            {
                if (OnCoreDisconnectTerminal != null)
                {
                    OnCoreDisconnectTerminal(_terminalId);
                }

                return true;
            }
            catch (Exception e)
            {
                _fileAccessService.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Bax,
                                              DateTime.Now.TimeOfDay.ToString(), e.Message,
                                              Thread.CurrentThread.ManagedThreadId.ToString(), false);
                return false;
            }
        }

        /// <summary>
        /// The file service is Reset before the reference is dropped, and all three events are
        /// cleared so that subscribers are released.
        /// </summary>
        public override void Dispose()
        {
            QODFS13LowLevel = null;
            _fileAccessService.Reset();
            _fileAccessService = null;
            OnIsOpenDelegate = null;
            OnSendMessageToTerminal = null;
            OnCoreDisconnectTerminal = null;
        }

        internal override bool IsOpen()
        {
            // Returns false when nothing is subscribed; with several subscribers the multicast
            // call returns the last handler's result.
            return OnIsOpenDelegate != null && OnIsOpenDelegate(_terminalId);
        }

        /// <summary>
        /// Copies the first len bytes into a new array, so the caller may reuse buffer afterwards.
        /// Array.Copy throws ArgumentException when len exceeds buffer's length.
        /// </summary>
        internal void SendToLinkLayer(byte[] buffer, int len)
        {
            DataReceived dataReceived = new DataReceived(Message.Type.DATA) { data = new byte[len] };
            Array.Copy(buffer, dataReceived.data, len);
            QODFS13LowLevel.Send(dataReceived, false); // Send to link layer
        }
    }
}
