/*
 * Serial-port link built on JH.CommBase. The constructor fixes the port, the baud rate, no
 * handshake and even parity. Received bytes are passed on to OnRxData subscribers, and a receive
 * exception is reported as a COMPORT_IS_CLOSED error command on the queue passed in.
 */
using System;
using System.Windows.Forms;

using JH.CommBase;


namespace FENSAREX.BAXI
{
    internal class NetsCommBase : JH.CommBase.CommBase
    {
        public delegate void RxDataEventHandler(byte[] buf);
        public event RxDataEventHandler OnRxData;

        CommBase.CommBaseSettings _settings;
        private MessageQueueNets _QOBaxiCtrlMsgRec;

        private System.Threading.ManualResetEvent TransFlag = new System.Threading.ManualResetEvent(true);

        public CommBase.CommBaseSettings Settings
        {
            get { return _settings; }
        }

        public NetsCommBase(string port, int baud, MessageQueueNets qoBaxiCtrlMsgRec)
        {
            _settings = new CommBase.CommBaseSettings();
            _settings.SetStandard(port, baud, JH.CommBase.CommBase.Handshake.none);
            _settings.parity = JH.CommBase.CommBase.Parity.even;            //Always even for DFS13
            _QOBaxiCtrlMsgRec = qoBaxiCtrlMsgRec;
        }

        /// <summary>
        /// Copies exactly len bytes, so handlers get an array of the received length that they own
        /// rather than the caller's buffer.
        /// </summary>
        protected override void OnRxChar(byte[] ch, uint len)
        {
            byte[] received = new byte[len];
            for (int i = 0; i < len; i++)
            {
                received[i] = ch[i];
            }

            // Null when nobody has subscribed; the bytes are then dropped.
            if (OnRxData != null)
            {
                OnRxData(received);
            }
        }

        protected override CommBase.CommBaseSettings CommSettings()
        {
            return _settings;
        }

        public void SendBuf(byte[] buf)
        {
            // While the port is not online, the buffer is dropped without an error.
            if (Online)
            {
                Send(buf);
            }
        }

        protected override void OnRxException(Exception e)
        {
            ControlCommand cmdSendPortClosed = new ControlCommand(ControlCommand.enCommand.COMPORT_IS_CLOSED, Message.UsrMsgType.ERROR);
            _QOBaxiCtrlMsgRec.Send(cmdSendPortClosed, false);
        }
    }
}
