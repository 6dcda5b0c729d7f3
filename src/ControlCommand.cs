/*
 * Defines the control message queued as a DFS13Message of type CONTROL_COMMAND that carries one
 * enCommand code and a user message type, plus the mapping from that code to a readable name.
 * GetName turns the code into a fixed string through a switch. Codes that have no case of their
 * own fall through to the default name.
 */
namespace FENSAREX.BAXI
{
    /// <summary>
    /// Control notification built once with a fixed command code; it has no behaviour beyond naming
    /// itself.
    /// </summary>
    internal class ControlCommand : DFS13Message
    {
        /// <summary>
        /// Members take implicit sequential values from 0, so SEND_LOW_LEVEL_FAIL is 0, BAXI_LOCKED
        /// is 13 and PROTOCOL_COLLISION is 28; inserting a member anywhere but the end shifts the
        /// value of every later member.
        /// </summary>
        internal enum enCommand
        {
            /* ComPort, serial Com-port */
            SEND_LOW_LEVEL_FAIL = 0,
            RECEIVE_LOW_LEVEL_FAIL,
            COMPORT_IS_CLOSED,
            NO_RESPONSE_FROM_TERMINAL,
            UNEXPECTED_TERMINAL_FRAME,
            UNKNOWN_TERMINAL_FRAME,
            HOST_DISCONNECT_REQ,
            HOST_NO_RESPONSE,
            HOST_CONNECT_FAILED,
            HOST_SEND_FAIL,
            TERMINAL_READY,
            OBSOLETE_TERMINAL_VERSION,
            MAXIMUM_APP_RESENDS,
            BAXI_LOCKED,

            /* Socket Interface (msgno) */
            MSGROUTER_GENERAL_ERROR,
            MSGROUTER_TIMEOUT,
            MSGROUTER_SOCKET_ERROR,
            MSGROUTER_MESSAGE_LENGTH_ERROR,
            MSGROUTER_SENDING_OF_MESSAGE_FAILED,
            MSGROUTER_CONNECTION_ERROR,

            /* Socket Client */
            SOCKET_CLIENT_CONNECTED,
            SOCKET_RECEIVE_GENERAL_ERROR,
            SOCKET_TIMEOUT,
            SOCKET_SOCKET_ERROR,
            SOCKET_MESSAGE_LENGTH_ERROR,
            SOCKET_SENDING_OF_MESSAGE_FAILED,
            SOCKET_CONNECTION_ERROR,

            TERMINAL_REBOOT_DETECTED,

            /* protocol level */
            PROTOCOL_COLLISION

        }


        /// <summary>
        /// Set only in the constructor and exposed through a getter with no setter, so the command
        /// cannot change after construction.
        /// </summary>
        ControlCommand.enCommand _ctrlCmd;

        internal enCommand ctrlCmd { get { return _ctrlCmd; } }


        /// <summary>
        /// The base call fixes the message type to CONTROL_COMMAND; the user message type goes into
        /// the inherited _usrMsgType field rather than a field of this class.
        /// </summary>
        internal ControlCommand(ControlCommand.enCommand cmd, Message.UsrMsgType usrMsgType)
            : base(Message.Type.CONTROL_COMMAND)
        {
            this._usrMsgType = usrMsgType;
            _ctrlCmd = cmd;
        }

        /// <summary>
        /// Maps each code to a name through a switch. The older serial and host codes and
        /// SOCKET_CLIENT_CONNECTED use the "C_CMD_" prefix, while the rest use "C_", as in
        /// TERMINAL_READY giving "C_TERMINAL_READY".
        /// </summary>
        internal override string GetName()
        {

            // Every branch, the default included, assigns a value, so the method never returns
            // null.
            string name = null;

            switch (ctrlCmd)
            {
                case ControlCommand.enCommand.SEND_LOW_LEVEL_FAIL:
                    name = "C_CMD_SEND_LOW_LEVEL_FAIL";
                    break;

                case ControlCommand.enCommand.OBSOLETE_TERMINAL_VERSION:
                    name = "C_CMD_OBSOLETE_TERMINAL_VERSION";
                    break;

                case ControlCommand.enCommand.UNEXPECTED_TERMINAL_FRAME:
                    name = "C_CMD_UNEXPECTED_TERMINAL_FRAME";
                    break;

                case ControlCommand.enCommand.NO_RESPONSE_FROM_TERMINAL:
                    name = "C_CMD_NO_RESPONSE_FROM_TERMINAL";
                    break;


                case ControlCommand.enCommand.HOST_NO_RESPONSE:
                    name = "C_CMD_HOST_NO_RESPONSE";
                    break;

                case ControlCommand.enCommand.HOST_CONNECT_FAILED:
                    name = "C_CMD_HOST_CONNECT_FAILED";
                    break;

                case ControlCommand.enCommand.HOST_SEND_FAIL:
                    name = "C_CMD_HOST_SEND_FAIL";
                    break;

                case ControlCommand.enCommand.HOST_DISCONNECT_REQ:
                    name = "C_CMD_HOST_DISCONNECT_REQ";
                    break;

                case ControlCommand.enCommand.BAXI_LOCKED:
                    name = "C_CMD_BAXI_LOCKED";
                    break;

                case ControlCommand.enCommand.UNKNOWN_TERMINAL_FRAME:
                    name = "C_CMD_UNKNOWN_TERMINAL_FRAME";
                    break;

                case ControlCommand.enCommand.MAXIMUM_APP_RESENDS:
                    name = "C_CMD_MAXIMUM_APP_RESENDS";
                    break;

                case ControlCommand.enCommand.SOCKET_CLIENT_CONNECTED:
                    name = "C_CMD_SOCKET_CLIENT_CONNECTED";
                    break;

                // From here on the names use the shorter "C_" prefix instead of "C_CMD_".
                case ControlCommand.enCommand.RECEIVE_LOW_LEVEL_FAIL:
                    name = "C_RECEIVE_LOW_LEVEL_FAIL";
                    break;

                case ControlCommand.enCommand.COMPORT_IS_CLOSED:
                    name = "C_COMPORT_IS_CLOSED";
                    break;

                case ControlCommand.enCommand.TERMINAL_READY:
                    name = "C_TERMINAL_READY";
                    break;


                case ControlCommand.enCommand.SOCKET_RECEIVE_GENERAL_ERROR:
                    name = "C_SOCKET_RECEIVE_GENERAL_ERROR";
                    break;

                case ControlCommand.enCommand.SOCKET_TIMEOUT:
                    name = "C_SOCKET_TIMEOUT";
                    break;

                case ControlCommand.enCommand.SOCKET_SOCKET_ERROR:
                    name = "C_SOCKET_SOCKET_ERROR";
                    break;

                case ControlCommand.enCommand.SOCKET_MESSAGE_LENGTH_ERROR:
                    name = "C_SOCKET_MESSAGE_LENGTH_ERROR";
                    break;

                case ControlCommand.enCommand.SOCKET_SENDING_OF_MESSAGE_FAILED:
                    name = "C_SOCKET_SENDING_OF_MESSAGE_FAILED";
                    break;

                case ControlCommand.enCommand.SOCKET_CONNECTION_ERROR:
                    name = "C_SOCKET_CONNECTION_ERROR";
                    break;

                case ControlCommand.enCommand.TERMINAL_REBOOT_DETECTED:
                    name = "C_TERMINAL_REBOOT_DETECTED";
                    break;

                case ControlCommand.enCommand.PROTOCOL_COLLISION:
                    name = "C_PROTOCOL_COLLISION";
                    break;

                // Reached by the six MSGROUTER_ codes, which have no case, and by any integer cast
                // to enCommand outside the declared range.
                default:
                    name = "unknown C_CMD_cmd";
                    break;
            }

            return name;
        }
    }
}
