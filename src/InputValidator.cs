/*
 * Checks configuration and per-call arguments before they reach the rest of the library. The
 * simple validators each test one value against a fixed range or set and return a bool.
 * ValidateForOpen chains them over a BaxiCtrl in a fixed order and returns the Baxi.Errors code of
 * the first failing field, or BAXI_OK. The ValidateFor methods for transactions and admin calls
 * also return an error code and stop at the first failed rule. Character tests compare raw char or
 * byte codes, so only ASCII letters and digits count as letters or digits.
 */
using System.Net;
using Baxi;

namespace FENSAREX.BAXI
{
    internal class InputValidator
    {
        internal InputValidator()
        {
        }

        /// <summary>
        /// Accepts only ASCII a–z, A–Z and 0–9 (codes 97–122, 65–90, 48–57), and the loop stops at
        /// the first other character. An empty string returns true, which is why
        /// ValidateForTransferAmount tests for empty strings before calling this.
        /// </summary>
        internal bool IsAlphaNumeric(string str)
        {
            bool bRet = true;

            if(str == null)
            {
                bRet = false;
            }

            for (int i = 0; i < str.Length && bRet == true; i++)
            {
                if (str[i] >= 97 && str[i] <= 122)
                {
                }
                else if (str[i] >= 65 && str[i] <= 90)
                {
                }
                else if (str[i] >= 48 && str[i] <= 57)
                {
                }
                else
                {
                    bRet = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// True only for ASCII letters, for example 65 ('A') or 122 ('z'); digits and ';' give
        /// false.
        /// </summary>
        internal bool IsAlpha(byte b)
        {
            bool bRet = false;

            if (b >= 97 && b <= 122)
            {
                bRet = true;
            }
            if (b >= 65 && b <= 90)
            {
                bRet = true;
            }

            return (bRet);
        }

        /// <summary>
        /// Any non-negative number passes. ValidateForOpen adds the rule that port 0 needs a device
        /// string.
        /// </summary>
        internal bool ValidateComPort(int portNum)
        {
            // 0 == USB port, accepted value
            if(portNum >= 0)
            {
                return(true);
            }
            return (false);
        }

        /// <summary>
        /// Only these six rates are accepted; 4800, for example, fails.
        /// </summary>
        internal bool ValidateBaudRate(int baud)
        {
            bool confirmed = false;

            switch (baud)
            {
                case 1200:
                case 9600:
                case 19200:
                case 38400:
                case 57600:
                case 115200:
                    confirmed = true;
                    break;
                default:
                    confirmed = false;
                    break;
            }
            return confirmed;
        }

        /// <summary>
        /// Accepts 1024 to 65535, so ports 0 to 1023 are refused.
        /// </summary>
        internal bool ValidateHostIpPort(int port)
        {
            if (port > 1023 && port <= 65535)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// IPAddress.Parse throws on null or malformed text, and that throw becomes false. Any
        /// string it parses, IPv4 or IPv6, passes.
        /// </summary>
        internal bool ValidateHostIpAddress(string value)
        {
            IPAddress ip;
            try
            {
                ip = IPAddress.Parse(value);
            }
            catch (System.Exception)
            {
                return (false);
            }
            if(ip != null)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Accepts two-digit widths, 10 to 99.
        /// </summary>
        internal bool ValidateDisplayWidth(int value)
        {
            if(value>=10 && value <= 99)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Flags are ints that must be exactly 0 or 1; 2 fails.
        /// </summary>
        internal bool ValidateBoolean(int value)
        {
            if(value == 0 || value == 1)
            {
                return(true);
            }
            return (false);
        }

        /// <summary>
        /// Widths 1 to 17 fail, as do widths above 99.
        /// </summary>
        internal bool ValidatePrinterWidth(int value)
        {
            //there is a case where no printer is attached, that value is 0
            if (value == 0 || (value >= 18 && value <= 99))
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Up to 20 characters, empty included.
        /// </summary>
        internal bool ValidateLogFilePrefix(string prefixStr)
        {
            bool bRet = true;

            if(prefixStr.Length > 20)
            {
                bRet = false;
            }
            return (bRet);
        }

        /// <summary>
        /// Length must be 2 to 150 characters; the content is not examined.
        /// </summary>
        internal bool ValidateLogFilePath(string pathStr)
        {
            bool bRet = true;

            if (pathStr.Length > 150)
            {
                bRet = false;
            }
            else if (pathStr.Length < 2)
            {
                bRet = false;
            }
            return (bRet);
        }

        /// <summary>
        /// Trace levels 0 to 5 inclusive.
        /// </summary>
        internal bool ValidateTraceLevel(int value)
        {
            bool bRet;
            
            if ((value >= 0 && value <= 5))
            {
                bRet = true;
            }
            else
            {
                bRet = false;
            }
            return (bRet);
        }

        /// <summary>
        /// Rules are applied in this order: every byte is printable ASCII 0x20–0x7E; there are
        /// exactly four ';' (0x3B); total length is 7 to 32; the first three bytes are letters
        /// followed by ';'. The length rule runs before the index test, so bytes 0 to 3 always
        /// exist there. Example: "ABC;1;2;3;" (10 bytes, four separators) passes, and "AB1;1;2;3;"
        /// fails on byte 2.
        /// </summary>
        internal bool ValidateVendorInfoExtended(string vendorInfoExt)
        {
            bool bRet = true;
            byte[] vendorInfoBytes = new byte[vendorInfoExt.Length];
            int separatorCount = 0;
            int i, len;
            len = vendorInfoExt.Length;
            // Bytes come from Conversions.CharArr2ByteArr, and the loops below run up to len, the
            // string length.
            vendorInfoBytes = Conversions.CharArr2ByteArr(vendorInfoExt.ToCharArray(), vendorInfoExt.Length);
            
            for (i = 0; i < len; i++)
            {
                if(vendorInfoBytes[i] < 0x20 || vendorInfoBytes[i] >= 0x7F)
                {
                    bRet = false;
                    break;
                }
            }
            if (bRet == true)
            {
                for (i = 0; i < len; i++)
                {
                    if (vendorInfoBytes[i] == 0x3B)
                    {
                        ++separatorCount;
                    }
                }
                if (separatorCount != 4)
                {
                    bRet = false;
                }
            }
            if (bRet == true)
            {
                //7 is minimal size (7) and 32 is maximum size
                if (len < 7 || len > 32)
                {
                    bRet = false;
                }
            }
            if (bRet == true)
            {
                if (!IsAlpha(vendorInfoBytes[0]) || !IsAlpha(vendorInfoBytes[1]) || !IsAlpha(vendorInfoBytes[2]) || vendorInfoBytes[3] != 0x3B)
                {
                    bRet = false;
                }
            }

            return (bRet);
        }

        /// <summary>
        /// Only the length is limited, to 150 characters.
        /// </summary>
        internal bool ValidateClientID(string clientID)
        {
            bool bRet = true;

            if (clientID.Length > 150)
            {
                bRet = false;
            }
            return (bRet);
        }

        /// <summary>
        /// True only for exactly four ASCII digits (0x30–0x39), such as "0042". Null, "42" and
        /// "12a4" all fail.
        /// </summary>
        private bool CheckOperID(string OperID)
        {
            bool bRet = true;

            if (OperID != null)
            {
                if (OperID.Length == 4)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (OperID[i] > 0x39 || OperID[i] < 0x30)
                        {
                            bRet = false;
                            break;
                        }
                    }
                }
                else
                {
                    bRet = false;
                }
            }
            else
            {
                bRet = false;
            }
            return (bRet);
        }

        internal bool ValidateSocketListenerPort(int socketListenerPort)
        {
            if (socketListenerPort > 1023 && socketListenerPort <= 65535)
            {
                return (true);
            }
            return (false);
        }
        /// <summary>
        /// Accepts -1, 0, or 7 to 55. Values 1 to 6 and anything above 55 fail.
        /// </summary>
        internal bool ValidateLinkControlTimeout(int linkControlTimeout)
        {
            if (linkControlTimeout == -1 || linkControlTimeout == 0 || (linkControlTimeout >= 7 && linkControlTimeout <= 55))
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Checks run in this order and the first failure decides, so when several fields are bad
        /// only the earliest is reported. Example: a 25-character log prefix returns
        /// BAXI_ERROR_INVALID_LOG_PREFIX even if the host IP address is also bad.
        /// </summary>
        internal int ValidateForOpen(BaxiCtrl baxiCtrl)
        {
            int resultCode= (int)Baxi.Errors.BAXI_OK;

            if (!ValidateLogFilePrefix(baxiCtrl.LogFilePrefix))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_LOG_PREFIX;
            }
            else if (!ValidateLogFilePath(baxiCtrl.LogFilePath))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PATH_NAME;
            }
            else if (!ValidateHostIpAddress(baxiCtrl.HostIpAddress))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_IP_ADDRESS;
            }
            else if (!ValidateVendorInfoExtended(baxiCtrl._VendorInfoExtended))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_VENDOR_INFO_EXTENDED;
            }
            else if (!ValidateHostIpAddress(baxiCtrl.MsgRouterIpAddress))
            {
                // The message-router address uses the same IP parse as the host address.
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_MSGROUTER_IP_ADDRESS;
            }
            else if (!ValidateTraceLevel(baxiCtrl.TraceLevel))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_TRACE_LEVEL;
            }
            else if (!ValidateBaudRate(baxiCtrl.BaudRate))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_BAUD_RATE;
            }
            else if (!ValidateComPort(baxiCtrl.ComPort))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_COM_PORT;
            }
            else if ((baxiCtrl.ComPort == 0) && ((baxiCtrl.DeviceString == null) || (baxiCtrl.DeviceString.Length == 0)))
            {
                // COM port 0 passes ValidateComPort but then needs a non-empty DeviceString.
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_DEVICE_STRING;
            }
            else if (!ValidateHostIpPort(baxiCtrl.HostPort))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_HOST_PORT;
            }
            else if (!ValidateBoolean(baxiCtrl.IndicateEotTransaction))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_INDICATE_EOT;
            }
            else if (!ValidateBoolean(baxiCtrl.CutterSupport))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_CUTTER_SUPPORT;
            }
            else if (!ValidatePrinterWidth(baxiCtrl.PrinterWidth))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PRINT_WIDTH;
            }
            else if (!ValidateDisplayWidth(baxiCtrl.DisplayWidth))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_DISPLAY_WIDTH;
            }
            else if (!ValidateBoolean(baxiCtrl.PowerCycleCheck))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_POWERCYCLE_CHECK;
            }
            else if (!ValidateBoolean(baxiCtrl.TidSupervision))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_TID_SPERVISION;
            }
            else if (!ValidateBoolean(baxiCtrl.AutoGetCustomerInfo))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_AUTOLOGON;
            }
            else if(!ValidateBoolean(baxiCtrl.TerminalReady))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_TERMINAL_STATUS;
            }
            else if (!ValidateBoolean(baxiCtrl.UseDisplayTextID))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_USE_DISPLAY_TEXT_ID;
            }
            else if (!ValidateBoolean(baxiCtrl.UseExtendedLocalMode))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_USE_EXTENDED;
            }
            else if (!ValidateBoolean(baxiCtrl.MsgRouterOn))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_MSGROUTER_ON;
            }
            else if (!ValidateHostIpPort(baxiCtrl.MsgRouterPort))
            {
                // The message-router port shares the 1024–65535 range of the host port.
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_MSGROUTER_PORT;
            }
            else if (!ValidateBoolean(baxiCtrl.UseSplitDisplayText))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_USE_SPLIT_DISPLAY_TEXT;
            }
            else if (!ValidateBoolean(baxiCtrl.AlwaysUseTotalAmountInExtendedLM))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_ALWAYS_TOTAL_AMOUNT_EXT;
            }
            else if (!ValidateClientID(baxiCtrl.ClientID))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_CLIENT_ID;
            }
            else if (!ValidateBoolean(baxiCtrl.SocketListener))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_SOCKET_LISTENER_ON;
            }
            else if (!ValidateBoolean(baxiCtrl.BluetoothTunnel))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_BLUETOOTH_TUNNEL_ON;
            }
            else if (!ValidateSocketListenerPort(baxiCtrl._SocketListenerPort))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_SOCKET_LISTENER_PORT;
            }
            else if (!ValidateLinkControlTimeout(baxiCtrl._LinkControlTimeout))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_LINK_CONTROL_TIMEOUT;
            }
            return (resultCode);
        }

        /// <summary>
        /// Each later rule runs only while resultCode is still BAXI_OK, so the first failure is
        /// returned. Optional strings that are null or empty skip their checks, but OperID is
        /// always checked.
        /// </summary>
        internal int ValidateForTransferAmount(GuiCommand cmd)
        {
            int resultCode = (int)Baxi.Errors.BAXI_OK;

            //Transaction type to be valid for input as a byte
            //and to be positive.
            if (cmd.Type1 < 0 || cmd.Type1 > 0x0FF ||
                cmd.Type2 < 0 || cmd.Type2 > 0x0FF ||
                cmd.Type3 < 0 || cmd.Type3 > 0x0FF)
            {
                // Each type must fit in one byte, 0 to 255; 256 or -1 fails.
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PARAMETERS;
            }
            //Data field is restricted to 40
            if (resultCode == (int)Baxi.Errors.BAXI_OK &&
                cmd.Data != null && cmd.Data.Length > 40)
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PARAMETER_DATA;
            }
            //Article Details are restricted to 512 bytes
            if (resultCode == (int)Baxi.Errors.BAXI_OK &&
                cmd.ArticleDetails != null && cmd.ArticleDetails.Length > 512)
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PARAMETERS_ARTICLE_DETAILS;
            }
            //Operator ID must be 4 digits
            if ( resultCode == (int)Baxi.Errors.BAXI_OK && !CheckOperID(cmd.OperID))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_OPERID;
            }
            //Payment condition code must be at most 3 alphanumeric characters
            if (resultCode == (int)Baxi.Errors.BAXI_OK && cmd.PaymentConditionCode != null && cmd.PaymentConditionCode.Length != 0)
            {
                // Example: "AB" passes, "ABCD" fails on length before the format test, and "A-1"
                // fails on format.
                if (cmd.PaymentConditionCode.Length > 3)
                {
                    resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PAYMENT_CONDITION_LENGTH;
                }
                else if (!IsAlphaNumeric(cmd.PaymentConditionCode))
                {
                    resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_PAYMENT_CONDITION_FORMAT;
                }
            }
            if (resultCode == (int)Baxi.Errors.BAXI_OK && cmd.AuthCode != null && cmd.AuthCode.Length != 0)
            {
                // Up to 15 characters, all ASCII letters or digits.
                if (cmd.AuthCode.Length > 15)
                {
                    resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_AUTHCODE_LENGTH;
                }
                else if (!IsAlphaNumeric(cmd.AuthCode))
                {
                    resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_AUTHCODE_FORMAT;
                }
            }
            if (resultCode == (int)Baxi.Errors.BAXI_OK && cmd.OptionalData != null && cmd.OptionalData.Length != 0)
            {
                // Up to 1024 characters; the content is not examined.
                if (cmd.OptionalData.Length > 1024)
                {
                    resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_COPY_REC_OPTIONAL_DATA_LENGTH;
                }
            }

            return (resultCode);
        }

        /// <summary>
        /// Only the length of trackData is checked, 1 to 100 characters.
        /// </summary>
        internal int ValidateForTransferCardData(int trackType, string trackData)
        {
            int resultCode = (int)Baxi.Errors.BAXI_OK;

            if (trackData.Length > 100 || trackData.Length == 0)
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_TRANSFERCARDDATA;
            }
            return (resultCode);
        }

        /// <summary>
        /// Only the operator ID is checked here, with the four-digit rule of CheckOperID.
        /// </summary>
        internal int ValidateForAdmin(int AdmCode, string OperID)
        {
            int resultCode = (int)Baxi.Errors.BAXI_OK;

            if (!CheckOperID(OperID))
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_OPERID;
            }
            return (resultCode);
        }

        /// <summary>
        /// The admin code must lie in 48 to 0x9000 (36864). The operator ID must be exactly six
        /// characters, each a space or an ASCII digit. Example: "  1234" passes, "12345" fails on
        /// length, and "12a456" fails on format.
        /// </summary>
        internal int ValidateForBibAdmin(int AdmCode, string OperID)
        {
            int resultCode = (int)Baxi.Errors.BAXI_OK;
            if (AdmCode < 48 || AdmCode > 0x9000)
            {
                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_ADMIN_CODE;
            }
            if (resultCode == (int)Baxi.Errors.BAXI_OK)
            {
                if (OperID.Length == 6)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        if (OperID[i] != ' ')
                        {
                            if (OperID[i] < 0x30 || OperID[i] > 0x39)
                            {
                                resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_OPERID;
                            }
                        }
                    }
                }
                else
                {
                    resultCode = (int)Baxi.Errors.BAXI_ERROR_INVALID_OPERID;
                }
            }
            return (resultCode);
        }

        /// <summary>
        /// Returns BAXI_OK once the first byte of TransactionData has been read, so that array
        /// needs at least one element.
        /// </summary>
        internal int ValidateForBibTransaction(BiBTransactionArgs args)
        {
            int resultCode = (int)Baxi.Errors.BAXI_OK;
            byte msgType = args.TransactionData[0];
            return (resultCode);
        }
    }
}
