/*
 * Defines the integer error codes used across the library and turns a code into a readable label
 * through GetErrorString. Codes sit in numeric bands: 2011 to 2013 for low-level send, receive and
 * port faults, 6003 and 6006 for busy and locked states, 2101 to 2106 for the message router, 2111
 * to 2116 for sockets, and 7001 upward for terminal and protocol faults. The class holds no state,
 * so its members can be called from anywhere in any order.
 */
namespace FENSAREX.BAXI
{
    internal static class Error
    {
        /// <summary>
        /// Marks a result that has not been assigned yet. It has no case in GetErrorString, so it
        /// is labelled "ERR Unknown err code:-1".
        /// </summary>
        internal const int ERR_NOT_SET =                -1;

        internal const int ERR_SEND_LOW_LEVEL_FAIL =    2011;
        internal const int ERR_RECEIVE_LOW_LEVEL_FAIL = 2012;
        internal const int ERR_COMPORT_IS_CLOSED =      2013;

        internal const int ERR_BUSY =                   6003;
        internal const int ERR_BAXI_LOCKED =            6006;

        /// <summary>
        /// The router and socket bands mirror each other by last digit: 1 general, 2 timeout, 3
        /// socket, 4 message length, 5 send failed and 6 connection. So 2102 and 2112 are both
        /// timeouts.
        /// </summary>
        internal const int MSGROUTER_GENERAL_ERROR =        2101;
        internal const int MSGROUTER_TIMEOUT =              2102;
        internal const int MSGROUTER_SOCKET_ERROR =         2103;
        internal const int MSGROUTER_MESSAGE_LENGTH_ERROR = 2104;
        internal const int MSGROUTER_SENDING_OF_MESSAGE_FAILED = 2105;
        internal const int MSGROUTER_CONNECTION_ERROR =     2106;

        internal const int SOCKET_GENERAL_ERROR =        2111;
        internal const int SOCKET_TIMEOUT =              2112;
        internal const int SOCKET_SOCKET_ERROR =         2113;
        internal const int SOCKET_MESSAGE_LENGTH_ERROR = 2114;
        internal const int SOCKET_SENDING_OF_MESSAGE_FAILED = 2115;
        internal const int SOCKET_CONNECTION_ERROR =     2116;

        /// <summary>
        /// Like ERR_NOT_SET, this code has no case in GetErrorString and comes back as "ERR Unknown
        /// err code:7001".
        /// </summary>
        internal const int ERR_UNKNOWN = 7001;
        internal const int ERR_OPEN_REJECTED = 7005;
        internal const int ERR_OBSOLETE_TERMINAL_VERSION = 7007;
        internal const int ERR_HOST_CONTACT = 7008;
        internal const int ERR_NO_RESPONSE_FROM_TERMINAL = 7009;
        internal const int ERR_LOG_DIR_CREATE = 7010;
        internal const int ERR_OPEN_TERMINAL_IO_FAIL = 7011;
        internal const int ERR_UNEXPECTED_TERMINAL_FRAME = 7012;
        internal const int ERR_CLOSE_REJECTED = 7013;
        internal const int ERR_NO_RESPONSE_FROM_CONTROLLER = 7014;
        internal const int ERR_UNKNOWN_TERMINAL_FRAME = 7015;
        internal const int ERR_TERMINAL_REBOOT_DETECTED =   7016;
        internal const int ERR_PROTOCOL_COLLISION   =   7017;

        internal const int ERR_MAXIMUM_APP_RESENDS = 7018;

        /// <summary>
        /// Maps a code to a fixed label for logs and messages. The result is never null or empty,
        /// because every branch, the default included, overwrites the initial empty string. For
        /// example, 2112 gives "ERR_SOCKET_TIMEOUT" and 42 gives "ERR Unknown err code:42".
        /// </summary>
        internal static string GetErrorString(int errCode)
        {
            string errStr = "";
            // Case labels must be distinct constant values, so giving a new code the same number
            // as an existing one stops this switch from compiling.
            switch (errCode)
            {
                case ERR_LOG_DIR_CREATE:
                    errStr = "ERR_LOG_DIR_CREATE";
                    break;
                    case ERR_BAXI_LOCKED:
                    errStr = "ERR_BAXI_LOCKED";
                    break;
                case ERR_HOST_CONTACT:
                    errStr = "ERR_HOST_CONTACT";
                    break;
                case ERR_OBSOLETE_TERMINAL_VERSION:
                    errStr = "ERR_OBSOLETE_TERMINAL_VERSION";
                    break;
                case ERR_NO_RESPONSE_FROM_TERMINAL:
                    errStr = "ERR_NO_RESPONSE_FROM_TERMINAL";
                    break;
                    // This is the one label that does not follow the constant's name, so a text
                    // search for "ERR_BUSY" in the output will not find it.
                    case ERR_BUSY:
                    errStr = "TERMINAL BUSY";
                    break;
                case ERR_SEND_LOW_LEVEL_FAIL:
                    errStr = "ERR_SEND_LOW_LEVEL_FAIL";
                    break;
                    case ERR_RECEIVE_LOW_LEVEL_FAIL:
                    errStr = "ERR_RECEIVE_LOW_LEVEL_FAIL";
                    break;
                case ERR_COMPORT_IS_CLOSED:
                    errStr = "ERR_COMPORT_IS_CLOSED";
                    break;
                case ERR_OPEN_TERMINAL_IO_FAIL:
                    errStr = "ERR_OPEN_TERMINAL_IO_FAIL";
                    break;
                case ERR_UNEXPECTED_TERMINAL_FRAME:
                    errStr = "ERR_UNEXPECTED_TERMINAL_FRAME";
                    break;
                case ERR_TERMINAL_REBOOT_DETECTED:
                    errStr = "ERR_TERMINAL_REBOOT_DETECTED";
                    break;
                case ERR_OPEN_REJECTED:
                    errStr = "ERR_OPEN_REJECTED";
                    break;
                case ERR_CLOSE_REJECTED:
                    errStr = "ERR_CLOSE_REJECTED";
                    break;
                case ERR_NO_RESPONSE_FROM_CONTROLLER:
                    errStr = "ERR_NO_RESPONSE_FROM_CONTROLLER";
                    break;
                case ERR_UNKNOWN_TERMINAL_FRAME:
                    errStr = "ERR_UNKNOWN_TERMINAL_FRAME";
                    break;
                // Router and socket labels are shortened from the constant names. For example,
                // SENDING_OF_MESSAGE_FAILED becomes SEND_FAILED and CONNECTION_ERROR becomes
                // CONNECT_FAILED.
                case MSGROUTER_TIMEOUT:         
                    errStr = "ERR_MSGROUTER_TIMEOUT";
                    break;
                case MSGROUTER_SOCKET_ERROR:
                    errStr = "ERR_MSGROUTER_SOCKET";
                    break;
                case MSGROUTER_MESSAGE_LENGTH_ERROR: 
                    errStr = "ERR_MSGROUTER_MESSAGE_LENGTH";
                    break;
                case MSGROUTER_SENDING_OF_MESSAGE_FAILED:      
                    errStr = "ERR_MSGROUTER_SEND_FAILED";
                    break;
                case MSGROUTER_CONNECTION_ERROR:                  
                    errStr = "ERR_MSGROUTER_CONNECT_FAILED";
                    break;
                case MSGROUTER_GENERAL_ERROR:                  
                    errStr = "ERR_MSGROUTER_GENERAL_ERROR";
                    break;
                case SOCKET_TIMEOUT:
                    errStr = "ERR_SOCKET_TIMEOUT";
                    break;
                case SOCKET_SOCKET_ERROR:
                    errStr = "ERR_SOCKET";
                    break;
                case SOCKET_MESSAGE_LENGTH_ERROR:
                    errStr = "ERR_SOCKET_MESSAGE_LENGTH";
                    break;
                case SOCKET_SENDING_OF_MESSAGE_FAILED:
                    errStr = "ERR_SOCKET_SEND_FAILED";
                    break;
                case SOCKET_CONNECTION_ERROR:
                    errStr = "ERR_SOCKET_CONNECT_FAILED";
                    break;
                case SOCKET_GENERAL_ERROR:
                    errStr = "ERR_SOCKET_GENERAL_ERROR";
                    break;
                   
                case ERR_PROTOCOL_COLLISION:
                    errStr = "ERR_PROTOCOL_COLLISION";
                    break;
                case ERR_MAXIMUM_APP_RESENDS:
                    errStr = "ERR_MAXIMUM_APP_RESENDS";
                    break;
                    
                // Any code without a case ends up here with its number appended in decimal,
                // including defined ones such as ERR_NOT_SET and ERR_UNKNOWN.
                default:
                    errStr = "ERR Unknown err code:" + errCode.ToString();
                    break;
            }
            return errStr;
        }

        /// <summary>
        /// Receives a short description of a state that should not occur, as passed by the GetName
        /// default branches of the message classes. Control then returns to the caller, which
        /// carries on.
        /// </summary>
        internal static void Fatal(string errStr)
        {
        }

    }
}
