
/*
 * Holds the integer reject codes, grouped by hundreds, and turns any code into a short name for
 * logs or messages. The constants are the only inputs the lookup knows: one static switch compares
 * the given number against them and returns a fixed string. Codes with no case, such as group
 * bases, gaps in the numbering or the NOT_SET marker, get a generic text with the number appended.
 * Nothing is stored between calls, so no call order or setup is needed.
 */
namespace FENSAREX.BAXI
{
    /// <summary>
    /// Reject codes are grouped by hundreds: 71xx command state, 74xx properties, 75xx arguments,
    /// 76xx multi-instance, 77xx multi-currency. Group base values such as PROPERTIES have no text
    /// of their own.
    /// </summary>
    internal class MethodReject
    {
        /// <summary>
        /// Marks that no reject code has been chosen. Because it is -1 it lies outside every
        /// hundreds group, and since no case matches it, the lookup returns "Unknown method
        /// reject:-1".
        /// </summary>
        internal const int NOT_SET = -1;

        //method reject codes 
        internal const int PROCESSING_PREVIOUS_COMMAND = 7100;
        /// <summary>
        /// In the 71xx group the base value 7100 is itself a real reject with its own text. The
        /// 74xx, 75xx and 76xx bases are not, so the shape of the numbers alone does not tell
        /// whether a value is a base or a reject.
        /// </summary>
        internal const int UNABLE_TO_PROCESS = 7101;
        internal const int ALREADY_OPEN = 7102;
        internal const int NOT_ACTIVE = 7103;
        internal const int TERMINAL_BUSY_ADM = 7104;

        // 74xx properties 
        internal const int PROPERTIES = 7400;
        /// <summary>
        /// The property codes run 7401 to 7416, then 7420 to 7426, 7428 to 7431, and 7437. Values
        /// in the gaps, such as 7417 to 7419, 7427 and 7432 to 7436, have no constant and fall to
        /// the generic text.
        /// </summary>
        internal const int PROPERTY_LOG_FILE_PREFIX = 7401;
        internal const int PROPERTY_LOG_FILE_PATH = 7402;
        internal const int PROPERTY_HOST_IP_ADDRESS = 7403;
        internal const int PROPERTY_VENDOR_INFO_EXTENDED = 7404;
        internal const int PROPERTY_TRACE_LEVEL = 7405;
        internal const int PROPERTY_BAUD_RATE = 7406;
        internal const int PROPERTY_COM_PORT = 7407;
        internal const int PROPERTY_HOST_PORT = 7408;
        internal const int PROPERTY_INDICATE_EOT_TRANSACTION = 7409;
        internal const int PROPERTY_CUTTER_SUPPORT = 7410;
        internal const int PROPERTY_PRINTER_WIDTH = 7411;
        internal const int PROPERTY_DISPLAY_WIDTH = 7412;
        internal const int PROPERTY_POWER_CYCLE_CHECK = 7413;
        internal const int PROPERTY_TID_SUPERVISION = 7414;
        internal const int PROPERTY_AUTO_GET_CUSTOMER_INFO = 7415;
        internal const int PROPERTY_DEVICE_STRING = 7416;
        /// <summary>
        /// The numbering jumps from 7416 to 7420 here. A new property code placed in the gap needs
        /// both a constant and a case, or it reads as unknown.
        /// </summary>
        internal const int PROPERTY_TERMINAL_READY = 7420;
        internal const int PROPERTY_DISPLAY_ID = 7421;
        internal const int PROPERTY_EXTENDED_LOCALMODE = 7422;
        internal const int PROPERTY_MSG_ROUTER_IP_ADDRESS = 7423;
        internal const int PROPERTY_MSG_ROUTER_ON = 7424;
        internal const int PROPERTY_MSG_ROUTER_PORT = 7425;
        internal const int PROPERTY_DO_NOT_SPLIT_DISPLAY_TEXT = 7426;
        internal const int PROPERTY_ALWAYS_USE_TOTAL_AMOUNT_IN_EXTENDEDLM = 7428;
        internal const int PROPERTY_CLIENT_ID = 7429;

        /// <summary>
        /// These continue after 7429. 7437 then skips six values, so a code such as 7433 reaches
        /// the default branch.
        /// </summary>
        internal const int PROPERTY_SOCKET_LISTENER = 7430;
        internal const int PROPERTY_BLUETOOTH_TUNNEL = 7431;
        internal const int PROPERTY_LINK_CONTROL_TIMEOUT = 7437;

        // 75xx
        internal const int ARG = 7500;
        /// <summary>
        /// Together with the blocks below, the argument codes fill each value from 7501 to 7517
        /// exactly once. Here 7501 to 7505 are contiguous.
        /// </summary>
        internal const int ARG_ONLY_TRACK_2_SUPPORT = 7501;
        internal const int ARG_INVALID_TRACK_LENGTH = 7502;
        internal const int ARG_TRANSFER_AMOUNT_INVALID_TYPE = 7503;
        internal const int ARG_TRANSFER_AMOUNT_DATA_TOO_LONG = 7504;
        internal const int ARG_TRANSFER_AMOUNT_ART_DETAILS_TOO_LONG = 7505;
        /// <summary>
        /// 7511 to 7517 are not in numeric order here; the value, not the position, is what gets
        /// matched.
        /// </summary>
        internal const int ARG_TRANSFER_AMOUNT_PCC_TOO_LONG = 7511;
        internal const int ARG_TRANSFER_AMOUNT_AUTHCODE_TOO_LONG = 7513;
        internal const int ARG_TRANSFER_AMOUNT_AUTHCODE_NOT_ALPHA_NUMERIC = 7514;
        internal const int ARG_TRANSFER_AMOUNT_PCC_NOT_ALPHA_NUMERIC = 7512;
        internal const int ARG_TRANSFER_AMOUNT_OPTIONAL_DATA_TOO_LONG = 7516;
        internal const int ARG_JSON_BAD_FIELD_VALUE = 7515;
        internal const int ARG_JSON_MANDATORY_FIELDS_MISSING = 7517;

        /// <summary>
        /// Values 7506 to 7510 appear after the 7511 to 7517 block. Across the three argument
        /// blocks there are no repeats and no gaps.
        /// </summary>
        internal const int ARG_INVALID_OPERID = 7506;
        internal const int ARG_INVALID_ADMIN_CODE = 7507;
        internal const int ARG_TLD_UNKNOWN_TYPE = 7508;
        internal const int ARG_TLD_BAD_FIELD_VALUE = 7509;
        internal const int ARG_TLD_COULD_NOT_BUILD = 7510;

        //MultiInstance
        internal const int MULTI_INSTANCE = 7600;
        /// <summary>
        /// The texts returned for these three codes do not contain the constant names. A log search
        /// for MULTI_INSTANCE_CLIENTID_NOT_EXISTING finds nothing; search for the returned text
        /// instead, for example "CLIENTID_IS_EMPTY" for 7601.
        /// </summary>
        internal const int MULTI_INSTANCE_CLIENTID_NOT_EXISTING = 7601;
        internal const int MULTI_INSTANCE_CLIENTID_IN_USE = 7602;
        internal const int MULTI_INSTANCE_BAD_CONFIG_FILE = 7603;

        //MultiCurrencyPay
        internal const int MULTI_CURRENCY_PAN_NOT_NUMERIC = 7700;
        /// <summary>
        /// As in 71xx, the first value of this hundred, 7700, is a real reject and not a group
        /// base. No separate base constant exists for 77xx.
        /// </summary>
        internal const int MULTI_CURRENCY_LOAD_FAILED = 7701;
        internal const int MULTI_CURRENCY_OPERID_MISSING = 7702;
        internal const int MULTI_CURRENCY_FILE_ERROR = 7703;
        internal const int MULTI_CURRENCY_XML_ERROR = 7704;
        internal const int MULTI_CURRENCY_CURRENCYCODE_MISSING = 7705;
        /// <summary>
        /// 7707 follows 7705 directly in this list. 7706 is used by PROPERTY_SOCKET_LISTENER_PORT,
        /// so a new multi-currency code must not take 7706.
        /// </summary>
        internal const int MULTI_CURRENCY_FILE_NOT_EXISTING = 7707;

        /// <summary>
        /// Belongs to the property group by name but is numbered in the 77xx range, between 7705
        /// and 7707; keep the value unchanged because the text lookup relies on it.
        /// </summary>
        internal const int PROPERTY_SOCKET_LISTENER_PORT = 7706;

        /// <summary>
        /// Maps a reject code to a log-friendly name. Most names equal the constant name; the 71xx
        /// NOT ACTIVE and TERMINAL BUSY, ADM. texts and the 76xx texts differ. Unlisted codes,
        /// including NOT_SET and group bases, give "Unknown method reject:" plus the number, for
        /// example "Unknown method reject:7400".
        /// </summary>
        internal static string GetMethodRejectString(int methodRejectCode)
        {
            // Every case and the default branch assign this variable before the single return. The
            // starting value is therefore never what the method returns.
            string rejectText = "";

            // C# requires case labels to be distinct constant values. If a new constant reuses an
            // existing value and gets its own case, the build fails, which keeps the mapping
            // one-to-one. A constant with no case compiles fine but is reported as unknown.
            switch (methodRejectCode)
            {
                // 71xx method rejects
                case (UNABLE_TO_PROCESS):
                    // Case order has no effect on which case matches. 7101 is listed before 7100
                    // and both still resolve by value.
                    rejectText = "UNABLE_TO_PROCESS";
                    break;
                case (PROCESSING_PREVIOUS_COMMAND):
                    rejectText = "PROCESSING_PREVIOUS_COMMAND";
                    break;
                case (ALREADY_OPEN):
                    rejectText = "ALREADY_OPEN";
                    break;
                case (NOT_ACTIVE):
                    rejectText = "NOT ACTIVE";
                    break;
                case (TERMINAL_BUSY_ADM):
                    rejectText = "TERMINAL BUSY, ADM.";
                    break;

                // 74xx method rejects
                case (PROPERTY_LOG_FILE_PREFIX):
                    rejectText = "PROPERTY_LOG_FILE_PREFIX";
                    break;
                case (PROPERTY_LOG_FILE_PATH):
                    rejectText = "PROPERTY_LOG_FILE_PATH";
                    break;
                case (PROPERTY_HOST_IP_ADDRESS):
                    rejectText = "PROPERTY_HOST_IP_ADDRESS";
                    break;
                case (PROPERTY_VENDOR_INFO_EXTENDED):
                    rejectText = "PROPERTY_VENDOR_INFO_EXTENDED";
                    break;
                case (PROPERTY_TRACE_LEVEL):
                    rejectText = "PROPERTY_TRACE_LEVEL";
                    break;
                case (PROPERTY_BAUD_RATE):
                    rejectText = "PROPERTY_BAUD_RATE";
                    break;
                case (PROPERTY_COM_PORT):
                    rejectText = "PROPERTY_COM_PORT";
                    break;
                case (PROPERTY_HOST_PORT):
                    rejectText = "PROPERTY_HOST_PORT";
                    break;
                case (PROPERTY_INDICATE_EOT_TRANSACTION):
                    rejectText = "PROPERTY_INDICATE_EOT_TRANSACTION";
                    break;
                case (PROPERTY_CUTTER_SUPPORT):
                    rejectText = "PROPERTY_CUTTER_SUPPORT";
                    break;
                case (PROPERTY_PRINTER_WIDTH):
                    rejectText = "PROPERTY_PRINTER_WIDTH";
                    break;
                case (PROPERTY_DISPLAY_WIDTH):
                    rejectText = "PROPERTY_DISPLAY_WIDTH";
                    break;
                case (PROPERTY_POWER_CYCLE_CHECK):
                    rejectText = "PROPERTY_POWER_CYCLE_CHECK";
                    break;
                case (PROPERTY_TID_SUPERVISION):
                    rejectText = "PROPERTY_TID_SUPERVISION";
                    break;
                case (PROPERTY_AUTO_GET_CUSTOMER_INFO):
                    rejectText = "PROPERTY_AUTO_GET_CUSTOMER_INFO";
                    break;
                // 7420 is listed before 7416; as elsewhere, the position in the switch does not
                // affect the result.
                case (PROPERTY_TERMINAL_READY):
                    rejectText = "PROPERTY_TERMINAL_READY";
                    break;
                case (PROPERTY_DEVICE_STRING):
                    rejectText = "PROPERTY_DEVICE_STRING";
                    break;
                case (PROPERTY_DISPLAY_ID):
                    rejectText = "PROPERTY_DISPLAY_ID";
                    break;
                case (PROPERTY_EXTENDED_LOCALMODE):
                    rejectText = "PROPERTY_EXTENDED_LOCALMODE";
                    break;
                case (PROPERTY_MSG_ROUTER_IP_ADDRESS):
                    rejectText = "PROPERTY_MSG_ROUTER_IP_ADDRESS";
                    break;
                case (PROPERTY_MSG_ROUTER_ON):
                    rejectText = "PROPERTY_MSG_ROUTER_ON";
                    break;
                case (PROPERTY_MSG_ROUTER_PORT):
                    rejectText = "PROPERTY_MSG_ROUTER_PORT";
                    break;
                case (PROPERTY_DO_NOT_SPLIT_DISPLAY_TEXT):
                    rejectText = "PROPERTY_DO_NOT_SPLIT_DISPLAY_TEXT";
                    break;
                case (PROPERTY_ALWAYS_USE_TOTAL_AMOUNT_IN_EXTENDEDLM):
                    rejectText = "PROPERTY_ALWAYS_USE_TOTAL_AMOUNT_IN_EXTENDEDLM";
                    break;
                case (PROPERTY_CLIENT_ID):
                    rejectText = "PROPERTY_CLIENT_ID";
                    break;
                case (PROPERTY_SOCKET_LISTENER):
                    rejectText = "PROPERTY_SOCKET_LISTENER";
                    break;
                // This case sits with the property texts although its value, 7706, is in the
                // multi-currency range. It matches only 7706, and moving the case within the
                // switch would not change any result.
                case (PROPERTY_SOCKET_LISTENER_PORT):
                    rejectText = "PROPERTY_SOCKET_LISTENER_PORT";
                    break;
                case (PROPERTY_BLUETOOTH_TUNNEL):
                    rejectText = "PROPERTY_BLUETOOTH_TUNNEL";
                    break;
                case (PROPERTY_LINK_CONTROL_TIMEOUT):
                    rejectText = "PROPERTY_LINK_CONTROL_TIMEOUT";
                    break;

                //75xx
                case (ARG_ONLY_TRACK_2_SUPPORT):
                    // ARG itself (7500) has no case, so passing it gives "Unknown method
                    // reject:7500". Only the numbered argument rejects below have names.
                    rejectText = "ARG_ONLY_TRACK_2_SUPPORT";
                    break;
                case (ARG_INVALID_TRACK_LENGTH):
                    rejectText = "ARG_INVALID_TRACK_LENGTH";
                    break;
                case (ARG_TRANSFER_AMOUNT_INVALID_TYPE):
                    rejectText = "ARG_TRANSFER_AMOUNT_INVALID_TYPE";
                    break;
                case (ARG_TRANSFER_AMOUNT_DATA_TOO_LONG):
                    rejectText = "ARG_TRANSFER_AMOUNT_DATA_TOO_LONG";
                    break;
                case (ARG_TRANSFER_AMOUNT_ART_DETAILS_TOO_LONG):
                    rejectText = "ARG_TRANSFER_AMOUNT_ART_DETAILS_TOO_LONG";
                    break;
                case (ARG_TRANSFER_AMOUNT_PCC_TOO_LONG):
                    rejectText = "ARG_TRANSFER_AMOUNT_PCC_TOO_LONG";
                    break;
                case (ARG_TRANSFER_AMOUNT_AUTHCODE_TOO_LONG):
                    rejectText = "ARG_TRANSFER_AMOUNT_AUTHCODE_TOO_LONG";
                    break;
                case (ARG_TRANSFER_AMOUNT_AUTHCODE_NOT_ALPHA_NUMERIC):
                    rejectText = "ARG_TRANSFER_AMOUNT_AUTHCODE_NOT_ALPHA_NUMERIC";
                    break;
                case (ARG_TRANSFER_AMOUNT_PCC_NOT_ALPHA_NUMERIC):
                    rejectText = "ARG_TRANSFER_AMOUNT_PCC_NOT_ALPHA_NUMERIC";
                    break;
                case (ARG_TRANSFER_AMOUNT_OPTIONAL_DATA_TOO_LONG):
                    rejectText = "ARG_TRANSFER_AMOUNT_OPTIONAL_DATA_TOO_LONG";
                    break;
                case (ARG_JSON_BAD_FIELD_VALUE):
                    rejectText = "ARG_JSON_BAD_FIELD_VALUE";
                    break;
                case (ARG_JSON_MANDATORY_FIELDS_MISSING):
                    rejectText = "ARG_JSON_MANDATORY_FIELDS_MISSING";
                    break;

                case (ARG_INVALID_OPERID):
                    rejectText = "ARG_INVALID_OPERID";
                    break;

                case (ARG_INVALID_ADMIN_CODE):
                    rejectText = "ARG_INVALID_ADMIN_CODE";
                    break;

                case (ARG_TLD_UNKNOWN_TYPE):
                    rejectText = "ARG_TLD_UNKNOWN_TYPE";
                    break;

                case (ARG_TLD_BAD_FIELD_VALUE):
                    rejectText = "ARG_TLD_BAD_FIELD_VALUE";
                    break;

                case (ARG_TLD_COULD_NOT_BUILD):
                    rejectText = "ARG_TLD_COULD_NOT_BUILD";
                    break;

                //76xx
                case (MULTI_INSTANCE_CLIENTID_NOT_EXISTING):
                    // For example, 7601 gives "CLIENTID_IS_EMPTY", 7602 gives "CLIENTID_IS_IN_USE"
                    // and 7603 gives "MULTI_INSTANCE_CONFIGFILE_IS_NOT_SET". MULTI_INSTANCE (7600)
                    // is not matched and gets the generic text.
                    rejectText = "CLIENTID_IS_EMPTY";
                    break;
                case (MULTI_INSTANCE_CLIENTID_IN_USE):
                    rejectText = "CLIENTID_IS_IN_USE";
                    break;
                case (MULTI_INSTANCE_BAD_CONFIG_FILE):
                    rejectText = "MULTI_INSTANCE_CONFIGFILE_IS_NOT_SET";
                    break;

                // Matching 7700 here means the first value of the hundred returns a name. By
                // contrast, 7400, 7500 and 7600 return the unknown text.
                case (MULTI_CURRENCY_PAN_NOT_NUMERIC):
                    rejectText = "MULTI_CURRENCY_PAN_NOT_NUMERIC";
                    break;

                case (MULTI_CURRENCY_LOAD_FAILED):
                    rejectText = "MULTI_CURRENCY_LOAD_FAILED";
                    break;

                case (MULTI_CURRENCY_OPERID_MISSING):
                    rejectText = "MULTI_CURRENCY_OPERID_MISSING";
                    break;

                case (MULTI_CURRENCY_FILE_ERROR):
                    rejectText = "MULTI_CURRENCY_FILE_ERROR";
                    break;
                case (MULTI_CURRENCY_XML_ERROR):
                    rejectText = "MULTI_CURRENCY_XML_ERROR";
                    break;
                case (MULTI_CURRENCY_CURRENCYCODE_MISSING):
                    rejectText = "MULTI_CURRENCY_CURRRENCYCODE_MISSING";
                    break;

                // 7706 is not handled in this part of the switch. Its case appears with the
                // property codes, so 7706 still returns "PROPERTY_SOCKET_LISTENER_PORT".
                case (MULTI_CURRENCY_FILE_NOT_EXISTING):
                    rejectText = "MULTI_CURRENCY_FILE_NOT_EXISTING";
                    break;

                default:
                    // This branch catches any int with no case, including negatives and group
                    // bases. For example, 7427 gives "Unknown method reject:7427" and NOT_SET
                    // gives "Unknown method reject:-1".
                    rejectText = "Unknown method reject:" + methodRejectCode.ToString();
                    break;
            }
            // Each path assigns a string literal or a concatenation before reaching this line, so
            // the returned value is never null.
            return rejectText;
        }
    }
}
