/*
 * Receives every message for the controller from one queue and dispatches it by type in
 * HandleMessage. Till commands are first answered on BAXI_CTRL_MSG_REC with an accept or reject
 * status, and only accepted ones become terminal frames. Terminal frames are acknowledged with a
 * standard response unless they are answered another way, and host relay replies are wrapped into
 * send-data frames for the terminal. The two fields _runningCmd and _deadline are the only command
 * state, and they set how long each Receive may block. Shutdown runs in order: GUICMD_CLOSE goes
 * to the link layer, and relaying its confirmation ends the loop.
 */
using System;
using System.Threading;
using Newtonsoft.Json;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// The controller loop. It reads the DFS13_CONTROLLER queue and routes: commands from BaxiCtrl
    /// go to the terminal as frames, frames from the terminal go to BaxiCtrl (BAXI_CTRL) as events,
    /// and send-data traffic goes between the terminal and the host relays. One command at a time
    /// runs; it ends with the terminal's local-mode result or when the terminal stays silent.
    /// </summary>
    class DFS13Controller
    {
        /// <summary>
        /// How long a running command waits for the terminal; a RESET_TIMER frame sets a new wait.
        /// </summary>
        internal const int TERMINAL_RESPONSE_TIMEOUT = 60000;

        private BaxiCtrl _baxi;
        private TerminalIO _terminalIO;
        private FileAccessService _fileAccess;

        private MessageQueueNets _QODFS13Controller;
        private MessageQueueNets _QODFS13LowLevel;
        private MessageQueueNets _QOBaxiCtrl;
        private MessageQueueNets _QOBaxiCtrlMsgRec;
        private MessageQueueNets _QOHost;
        private MessageQueueNets _QOHostMSTMS;

        private bool bRunning;
        /// <summary>
        /// Null means no command is waiting for the terminal; SENDDATA commands are never stored
        /// here.
        /// </summary>
        private GuiCommand _runningCmd;
        /// <summary>
        /// Only meaningful while _runningCmd is set; it is replaced, not extended, by each new
        /// command or RESET_TIMER frame.
        /// </summary>
        private DateTime _deadline;

        internal DFS13Controller(BaxiCtrl baxi, TerminalIO terminalIO, FileAccessService fileAccess)
        {
            // All six queues come from the one factory instance obtained with fileAccess; the
            // controller only reads DFS13_CONTROLLER and sends on the rest.
            MessageQueueFactory factory = MessageQueueFactory.GetInstance(fileAccess);
            _baxi = baxi;
            _terminalIO = terminalIO;
            _fileAccess = fileAccess;
            _QODFS13Controller = factory.getQueueObject(QueueType.DFS13_CONTROLLER);
            _QODFS13LowLevel = factory.getQueueObject(QueueType.DFS13_LOW_LEVEL);
            _QOBaxiCtrl = factory.getQueueObject(QueueType.BAXI_CTRL);
            _QOBaxiCtrlMsgRec = factory.getQueueObject(QueueType.BAXI_CTRL_MSG_REC);
            _QOHost = factory.getQueueObject(QueueType.HOST);
            _QOHostMSTMS = factory.getQueueObject(QueueType.HOSTMSTMS);
        }

        /// <summary>
        /// True while a transaction, administration, card data or BiB command waits for its result.
        /// </summary>
        internal bool IsBusy { get { return _runningCmd != null; } }

        internal void Stop()
        {
            bRunning = false;
            // The flag is cleared before cancelling so that the loop, once the pending Receive
            // returns, ends instead of waiting again.
            _QODFS13Controller.CancelReceiving();
        }

        internal void DoMainControllerLoop()
        {
            Message msg = null;
            bRunning = true;
            while (bRunning)
            {
                // With no running command the loop passes -1; otherwise it passes the milliseconds
                // left before the deadline, clamped at 0 so a passed deadline never gives a
                // negative value such as the no-deadline -1. Example: 1500.7 ms left gives 1500,
                // and 200 ms past the deadline gives 0.
                int timeout = _runningCmd == null ? -1 : Math.Max(0, (int)(_deadline - DateTime.Now).TotalMilliseconds);
                _QODFS13Controller.Receive("DFS13Controller.DoMainControllerLoop", ref msg, timeout);
                try
                {
                    HandleMessage(msg);
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop goes on, so one bad message does not
                    // stop routing.
                    Log(EnTraceLevel.LogError, "DFS13Controller: " + msg.GetName() + " " + ex);
                }
            }
        }

        private void HandleMessage(Message msg)
        {
            switch (msg.MsgType)
            {
                case Message.Type.GUI_COMMAND:
                    HandleGuiCommand((GuiCommand)msg);
                    break;
                case Message.Type.GUI_COMMAND_RESP:
                    // The link layer confirms GUICMD_CLOSE; BaxiCtrl.Close waits for it.
                    _QOBaxiCtrlMsgRec.Send(msg, false);
                    // Relaying the close confirmation is the last thing the loop does; after this
                    // it exits.
                    bRunning = false;
                    break;
                case Message.Type.DFS13_FRAME:
                    Log(EnTraceLevel.LogTrace, "From terminal: " + msg.GetName());
                    HandleTerminalFrame((DFS13Message)msg);
                    break;
                case Message.Type.CONTROL_COMMAND:
                    HandleControlCommand((ControlCommand)msg);
                    break;
                case Message.Type.LINK_LAYER_ERROR:
                    DFS13LinkLayerErrorMessage.ErrorReason reason = ((DFS13LinkLayerErrorMessage)msg).errorReason;
                    // Timeout and Socket map to their own router commands, and every other
                    // link-layer reason is reported as a message length error. A running command
                    // is not cleared here, so it still ends through the terminal's result or the
                    // deadline.
                    ToTill(new ControlCommand(reason == DFS13LinkLayerErrorMessage.ErrorReason.Timeout ? ControlCommand.enCommand.MSGROUTER_TIMEOUT
                        : reason == DFS13LinkLayerErrorMessage.ErrorReason.Socket ? ControlCommand.enCommand.MSGROUTER_SOCKET_ERROR
                        : ControlCommand.enCommand.MSGROUTER_MESSAGE_LENGTH_ERROR, Message.UsrMsgType.ERROR));
                    break;
                case Message.Type.DATA:
                    // The payment host's answer relayed by HostSM.
                    SendHostFrameToTerminal(((DataReceived)msg).data, DFS13SendDataMessage.CreateFromHostToITUSendDataFrame);
                    break;
                case Message.Type.SEND_HOST_HANDLE:
                    SendHostFrameToTerminal(((DataReceived)msg).data, DFS13SendDataMessage.CreateFromHostToITUSendHandleDataFrame);
                    break;
                case Message.Type.SEND_ENTIRE_HOST_RESPONSE:
                    SendHostFrameToTerminal(((DataReceived)msg).data, DFS13SendDataMessage.CreateFromHostToITUSendEntireDataFrame);
                    break;
                case Message.Type.SEND_PARTIAL_HOST_RESPONSE:
                    SendHostFrameToTerminal(((DataReceived)msg).data, DFS13SendDataMessage.CreateFromHostToITUSendPartialDataFrame);
                    break;
                case Message.Type.REQUEST_MORE_DATA_FROM_ITU:
                    SendHostFrameToTerminal(((DataReceived)msg).data, DFS13SendDataMessage.CreateFromHostToITURequestMoreDataFrame);
                    break;
                case Message.Type.SEND_ERROR_MESSAGE:
                    SendHostFrameToTerminal(((DataReceived)msg).data, DFS13SendDataMessage.CreateFromECRToITUErrorMessage);
                    break;
                case Message.Type.LOG_COMMAND:
                    Log(EnTraceLevel.LogTrace, msg.GetLogText());
                    break;
                case Message.Type.TIMEOUT:
                    // The deadline is checked again because a RESET_TIMER frame may have moved it
                    // after the wait began; a timeout that arrives early is then ignored and the
                    // command keeps running.
                    if (_runningCmd != null && DateTime.Now >= _deadline)
                    {
                        _runningCmd = null;
                        ToTill(new ControlCommand(ControlCommand.enCommand.NO_RESPONSE_FROM_TERMINAL, Message.UsrMsgType.ERROR));
                    }
                    break;
                default:
                    Log(EnTraceLevel.LogError, "DFS13Controller: unexpected " + msg.MsgType);
                    break;
            }
        }

        private void HandleGuiCommand(GuiCommand cmd)
        {
            switch (cmd.Cmd)
            {
                case GuiCommand.enCommand.GUICMD_CLOSE:
                    // Close bypasses the busy check and goes straight to the link layer, whose
                    // GUI_COMMAND_RESP ends the loop.
                    _QODFS13LowLevel.Send(cmd, false);
                    break;
                case GuiCommand.enCommand.GUICMD_INJECTED_ADMIN_CANCEL:
                    // An admin cancel is sent even while a command is running, with no status
                    // reply, so it can interrupt that command.
                    ToTerminal(new DFS13AdministrationMessage(cmd));
                    break;
                case GuiCommand.enCommand.GUICMD_INJECTED_ECR_MSG:
                    ToTill(cmd);
                    break;
                default:
                    // The status is chosen in order: a closed terminal always rejects; with
                    // nothing running, or for SENDDATA, the command is accepted; otherwise the
                    // reject names the running command's kind. Example: a transaction is running
                    // and an administration arrives, which gives REJECT_BUSY_WITH_REQ.
                    GuiCommandResp.Status status = !_terminalIO.IsOpen() ? GuiCommandResp.Status.REJECT_CLOSED
                        : _runningCmd == null || cmd.Cmd == GuiCommand.enCommand.GUICMD_SENDDATA ? GuiCommandResp.Status.ACCEPT
                        : _runningCmd.Cmd == GuiCommand.enCommand.GUICMD_ADMINISTRATION ? GuiCommandResp.Status.REJECT_BUSY_WITH_ADM
                        : GuiCommandResp.Status.REJECT_BUSY_WITH_REQ;
                    // The status reply is queued before any frame goes out, so the caller learns
                    // the outcome first.
                    _QOBaxiCtrlMsgRec.Send(new GuiCommandResp(status), false);
                    if (status == GuiCommandResp.Status.ACCEPT)
                        SendCommandToTerminal(cmd);
                    break;
            }
        }

        private void SendCommandToTerminal(GuiCommand cmd)
        {
            switch (cmd.Cmd)
            {
                case GuiCommand.enCommand.GUICMD_TRANSACTION:
                    ToTerminal(new DFS13TransferAmountMessage(cmd));
                    break;
                case GuiCommand.enCommand.GUICMD_ADMINISTRATION:
                    ToTerminal(new DFS13AdministrationMessage(cmd));
                    break;
                case GuiCommand.enCommand.GUICMD_TRANSFER_CARDDATA:
                    ToTerminal(new DFS13TransferCardDataMessage(cmd));
                    break;
                case GuiCommand.enCommand.GUICMD_BIB_ADMINISTRATION:
                case GuiCommand.enCommand.GUICMD_BIB_TRANSACTION:
                    ToTerminal(new DFS13BiBMessage(cmd));
                    break;
                case GuiCommand.enCommand.GUICMD_SENDDATA:
                    // A send-data request is also copied to the till when it is longer than the
                    // minimum TLD field and is a bank-mode request in TLD or JSON form. It is sent
                    // to the terminal either way.
                    if (cmd.Data.Length > TLDParser.TLD_FIELD_MIN_LENGTH
                        && (TLDParser.IsBankModeSendDataTLDRequest(cmd) || JsonParser.IsBankModeSendDataJsonRequest(cmd)))
                        ToTill(cmd);
                    ToTerminal(new DFS13SendDataMessage(cmd));
                    // Send-data does not start a command, so another command can run alongside it
                    // and no deadline is set.
                    return;
                default:
                    // Commands with no frame mapping are accepted but send nothing and start no
                    // command.
                    return;
            }
            _runningCmd = cmd;
            // The command counts as running only after its frame is queued; it ends on LOCAL_MODE
            // or LAST_FINANCIAL_RESULT, or when this deadline passes.
            _deadline = DateTime.Now.AddMilliseconds(TERMINAL_RESPONSE_TIMEOUT);
        }

        private void HandleTerminalFrame(DFS13Message msg)
        {
            // Cases that return skip the closing standard response, because they answer the
            // terminal another way or are responses themselves; cases that break fall through to
            // it.
            switch (msg.GetCmd())
            {
                case DFS13Message.Cmd.DEVICE_ATTRIBUTE_REQUEST:
                    // A device attribute request is answered with the attributes frame in place of
                    // the standard response.
                    ToTerminal(new DFS13DeviceAttributeMessage(_baxi));
                    return;
                case DFS13Message.Cmd.STATUS_REQUEST_RESPONSE:
                case DFS13Message.Cmd.STATUS_REQUEST_RESPONSE_TLD:
                    HandleStatusRequestResponse(msg);
                    break;
                case DFS13Message.Cmd.RESET_TIMER:
                    // The frame is echoed to the terminal as its answer. The wait is then set to
                    // the frame's value in milliseconds from now, so 30000 gives 30 s even if more
                    // time was left.
                    ToTerminal(msg);
                    _deadline = DateTime.Now.AddMilliseconds(((DFS13ResetTimerMessage)msg).GetResetTime());
                    return;
                case DFS13Message.Cmd.STANDARD_RESP:
                    ToTill(msg);
                    return;
                case DFS13Message.Cmd.LOCAL_MODE:
                case DFS13Message.Cmd.LAST_FINANCIAL_RESULT:
                    // Clearing before the till is told lets a new command be accepted as soon as
                    // the till reacts to the result.
                    _runningCmd = null;
                    ToTill(msg);
                    break;
                case DFS13Message.Cmd.SEND_DATA:
                    // False means a host relay will answer the terminal, so no standard response
                    // is sent now.
                    if (!HandleSendData((DFS13SendDataMessage)msg))
                        return;
                    break;
                default:
                    ToTill(msg);
                    break;
            }
            ToTerminal(new DFS13ResponseMessage(true));
        }

        /// <summary>
        /// Learns the terminal's identity and attributes. A new terminal ID moves the log
        /// registration over to it.
        /// </summary>
        private void HandleStatusRequestResponse(DFS13Message msg)
        {
            // Only the TLD variant carries fields to read; the plain status response gets just the
            // standard response.
            if (msg.GetCmd() != DFS13Message.Cmd.STATUS_REQUEST_RESPONSE_TLD)
                return;
            string oldTerminalId = _baxi._TerminalID;
            string terminalId = msg.GetTLDEntryAsString(TLDParser.TLD_TAG_TERMINAL_ID);
            // A missing version or type tag is stored as an empty string, never null.
            _baxi.TerminalSwVersion = msg.GetTLDEntryAsString(TLDParser.TLD_TAG_SWC_VERSION) ?? "";
            _baxi.TermType = msg.GetTLDEntryAsString(TLDParser.TLD_TAG_TERMINAL_VERSION) ?? "";
            byte[] deviceData = msg.GetTerminalDeviceData();
            _baxi.TerminalDeviceData_TLD = new string(Conversions.ByteArr2CharArr(deviceData, deviceData.Length));
            // The ID is only changed when the terminal reports a non-empty one that differs. The
            // old ID is passed so the file access service can move the registration away from it.
            if (!string.IsNullOrEmpty(terminalId) && terminalId != oldTerminalId)
            {
                _baxi._TerminalID = terminalId;
                (_terminalIO as DelegateIO)?.SetTerminalId(terminalId);
                _fileAccess.UpdateBaxiInstance(_baxi, oldTerminalId);
            }
            string optionalData = msg.GetSRROptionalData();
            if (optionalData.Length > 0)
            {
                // Missing Od or TermAttr sections leave the encoding and issuer ID length
                // unchanged.
                PayAtTableTermAttrInfo attributes = JsonConvert.DeserializeObject<PayAtTableOptionalData>(optionalData)?.Od?.TermAttr;
                if (attributes != null)
                {
                    // A case-insensitive compare, so "utf-8" also enables it; any other value, or
                    // none, disables it. The flag is static and so shared by every BaxiCtrl
                    // instance.
                    BaxiCtrl.IsUTF8EncodingEnabled = "UTF-8".Equals(attributes.Encoding, StringComparison.OrdinalIgnoreCase);
                    _baxi._issuerIdLength = attributes.issIdLen;
                }
            }
        }

        /// <summary>
        /// Returns true when the terminal is to get a standard response; frames for the host relays
        /// are answered by the host's reply instead.
        /// </summary>
        private bool HandleSendData(DFS13SendDataMessage msg)
        {
            switch (msg.GetSendDataCode())
            {
                case DFS13SendDataMessage.SendDataCode.DATA_FROM_ITU_TO_HOST:
                    // DATA_FROM_ITU_TO_HOST goes to the HOST relay, and its reply comes back as a
                    // DATA message; the other host codes use the HOSTMSTMS relay. A null buffer
                    // sends nothing.
                    byte[] buffer = msg.CreateDataFromITUToHostSendBuffer();
                    if (buffer != null)
                        _QOHost.Send(new DataReceived(Message.Type.DATA) { data = buffer }, false);
                    return false;
                case DFS13SendDataMessage.SendDataCode.HOST_DISCONNECT:
                    _QOHost.Send(new ControlCommand(ControlCommand.enCommand.HOST_DISCONNECT_REQ, Message.UsrMsgType.UNKNOWN), false);
                    // Disconnects need no host answer, so the terminal gets the standard response
                    // at once.
                    return true;
                case DFS13SendDataMessage.SendDataCode.OPEN_FROM_ITU_TO_HOST:
                    _QOHostMSTMS.Send(new DataReceived(Message.Type.OPEN_HOST) { data = msg.CreateDataFromITUToHostSendBuffer() }, false);
                    return false;
                case DFS13SendDataMessage.SendDataCode.SEND_DATA_FROM_ITU_TO_HOST:
                    _QOHostMSTMS.Send(new DataReceived(Message.Type.DATA) { data = msg.CreateDataFromITUToHostSendBuffer() }, false);
                    return false;
                case DFS13SendDataMessage.SendDataCode.REQUEST_MORE_DATA_FROM_ITU_TO_HOST:
                    _QOHostMSTMS.Send(new Message(Message.Type.SEND_MORE_DATA_FROM_HOST), false);
                    return false;
                case DFS13SendDataMessage.SendDataCode.DISCONNECT_FROM_ITU_TO_HOST:
                    _QOHostMSTMS.Send(new ControlCommand(ControlCommand.enCommand.HOST_DISCONNECT_REQ, Message.UsrMsgType.UNKNOWN), false);
                    return true;
                case DFS13SendDataMessage.SendDataCode.TERMINAL_READY:
                    ToTill(new ControlCommand(ControlCommand.enCommand.TERMINAL_READY, Message.UsrMsgType.TERMINAL_READY));
                    return true;
                default:
                    // With PowerCycleCheck set to 1 and the reboot tag present, the till receives
                    // the reboot error before the frame itself.
                    if (_baxi.PowerCycleCheck == 1 && TLDParser.IsTldTagTerminalReboot(msg))
                        ToTill(new ControlCommand(ControlCommand.enCommand.TERMINAL_REBOOT_DETECTED, Message.UsrMsgType.ERROR));
                    ToTill(msg);
                    return true;
            }
        }

        private void HandleControlCommand(ControlCommand cmd)
        {
            switch (cmd.ctrlCmd)
            {
                case ControlCommand.enCommand.SOCKET_CLIENT_CONNECTED:
                    Log(EnTraceLevel.LogTrace, cmd.GetName());
                    break;
                case ControlCommand.enCommand.HOST_CONNECT_FAILED:
                case ControlCommand.enCommand.HOST_SEND_FAIL:
                case ControlCommand.enCommand.HOST_NO_RESPONSE:
                    // On a host failure the terminal receives an error send-data frame built from
                    // the failure code, and the till receives the same command.
                    byte[] frame = DFS13SendDataMessage.CreateErrorCommandFromECRToITUFrame(cmd.ctrlCmd);
                    ToTerminal(new DFS13SendDataMessage(frame, frame.Length));
                    ToTill(cmd);
                    break;
                default:
                    ToTill(cmd);
                    break;
            }
        }

        /// <summary>
        /// The frame is passed by ref so a builder may replace the buffer as well as set how many
        /// bytes of it are used.
        /// </summary>
        private delegate void HostFrameBuilder(byte[] received, int receivedLength, ref byte[] frame, ref int frameLength);

        private void SendHostFrameToTerminal(byte[] received, HostFrameBuilder build)
        {
            // The buffer holds the received data plus the host-to-terminal header, for example 100
            // data bytes plus the header length. Only frameLength bytes of it are sent.
            byte[] frame = new byte[received.Length + DFS13SendDataMessage.hostToITUFrameHeader.Length];
            int frameLength = 0;
            build(received, received.Length, ref frame, ref frameLength);
            ToTerminal(new DFS13SendDataMessage(frame, frameLength));
        }

        /// <summary>
        /// The Error code that BaxiCtrl reports in OnError for a control command.
        /// </summary>
        internal static int GetErrorCode(ControlCommand.enCommand cmd)
        {
            switch (cmd)
            {
                // The three host failures share ERR_HOST_CONTACT; commands not listed and outside
                // both ranges give ERR_UNKNOWN.
                case ControlCommand.enCommand.SEND_LOW_LEVEL_FAIL: return Error.ERR_SEND_LOW_LEVEL_FAIL;
                case ControlCommand.enCommand.RECEIVE_LOW_LEVEL_FAIL: return Error.ERR_RECEIVE_LOW_LEVEL_FAIL;
                case ControlCommand.enCommand.COMPORT_IS_CLOSED: return Error.ERR_COMPORT_IS_CLOSED;
                case ControlCommand.enCommand.NO_RESPONSE_FROM_TERMINAL: return Error.ERR_NO_RESPONSE_FROM_TERMINAL;
                case ControlCommand.enCommand.UNEXPECTED_TERMINAL_FRAME: return Error.ERR_UNEXPECTED_TERMINAL_FRAME;
                case ControlCommand.enCommand.UNKNOWN_TERMINAL_FRAME: return Error.ERR_UNKNOWN_TERMINAL_FRAME;
                case ControlCommand.enCommand.HOST_NO_RESPONSE:
                case ControlCommand.enCommand.HOST_CONNECT_FAILED:
                case ControlCommand.enCommand.HOST_SEND_FAIL: return Error.ERR_HOST_CONTACT;
                case ControlCommand.enCommand.OBSOLETE_TERMINAL_VERSION: return Error.ERR_OBSOLETE_TERMINAL_VERSION;
                case ControlCommand.enCommand.MAXIMUM_APP_RESENDS: return Error.ERR_MAXIMUM_APP_RESENDS;
                case ControlCommand.enCommand.BAXI_LOCKED: return Error.ERR_BAXI_LOCKED;
                case ControlCommand.enCommand.TERMINAL_REBOOT_DETECTED: return Error.ERR_TERMINAL_REBOOT_DETECTED;
                case ControlCommand.enCommand.PROTOCOL_COLLISION: return Error.ERR_PROTOCOL_COLLISION;
            }
            // The router and socket commands are declared in the order of their codes.
            if (cmd >= ControlCommand.enCommand.MSGROUTER_GENERAL_ERROR && cmd <= ControlCommand.enCommand.MSGROUTER_CONNECTION_ERROR)
                return Error.MSGROUTER_GENERAL_ERROR + (cmd - ControlCommand.enCommand.MSGROUTER_GENERAL_ERROR);
            // Offsets map one to one, so the command two places after MSGROUTER_GENERAL_ERROR
            // gives Error.MSGROUTER_GENERAL_ERROR + 2; the socket range works the same way.
            if (cmd >= ControlCommand.enCommand.SOCKET_RECEIVE_GENERAL_ERROR && cmd <= ControlCommand.enCommand.SOCKET_CONNECTION_ERROR)
                return Error.SOCKET_GENERAL_ERROR + (cmd - ControlCommand.enCommand.SOCKET_RECEIVE_GENERAL_ERROR);
            return Error.ERR_UNKNOWN;
        }

        private void ToTerminal(DFS13Message msg)
        {
            // All frames go through the low-level queue; nothing here writes to the terminal
            // directly.
            _QODFS13LowLevel.Send(msg, false);
        }

        private void ToTill(Message msg)
        {
            // Everything for the till, frames and control commands alike, goes through the
            // BAXI_CTRL queue.
            _QOBaxiCtrl.Send(msg, false);
        }

        private void Log(EnTraceLevel level, string text)
        {
            // Each entry carries the time of day and the managed thread ID, which keeps loop
            // entries apart from those of other threads.
            _fileAccess.WriteToLog(level, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), text, Thread.CurrentThread.ManagedThreadId.ToString());
        }
    }
}
