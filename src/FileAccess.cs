/*
 * Loads settings into a BaxiCtrl from key=value ini files found beside the executing assembly,
 * writes timestamped lines to one log file per day, and keeps a text file of client IDs for
 * multi-instance use. ReadPropertiesFromIniFile fills the controller's fields from the ini file
 * and then passes every field through PopulateDefaultValues. Logging only happens after Initialize
 * has succeeded. The first write to a day's log file prepends a dump of the controller settings
 * and then prunes old logs. The parsed ini dictionary and the path it came from are static, so all
 * instances share them, and every single key lookup rebuilds them.
 */
using System;
using System.Collections.Generic;
using NetBaxi;
using System.IO;
using System.Reflection;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Each instance holds the trace level and log location for one BaxiCtrl; the ini and client-ID
    /// helpers are static and work on whatever controller or file they are given.
    /// </summary>
    class FileAccess
    {
        /// <summary>
        /// Gate for WriteToLog: while false, every write is silently dropped. Only Initialize sets
        /// it true and only Reset sets it false.
        /// </summary>
        bool _bInitialized;

        /// <summary>
        /// Writes pass the filter only when their level is at or below this value; LOG_NEVER
        /// disables logging entirely.
        /// </summary>
        enTraceLevel _traceLevel;
        /// <summary>
        /// Separator placed between _logFilePath and the daily file name, chosen per platform in
        /// the constructor.
        /// </summary>
        string _directoryDelimiter;
        String _logFilePath;
        String _logFilePrefix;

        /// <summary>
        /// Source of the values printed in the log header and of LogAutoDeleteDays, which controls
        /// log pruning.
        /// </summary>
        BaxiCtrl _baxiCtrl;

        /// <summary>
        /// Static path of the ini file used by the most recent lookup. It is shown on the header's
        /// PATH line, and stays empty until some lookup has run.
        /// </summary>
        static string _pathForBaxiIni = "";

        /// <summary>
        /// Starts uninitialised with logging off, so WriteToLog does nothing until Initialize is
        /// called.
        /// </summary>
        public FileAccess(BaxiCtrl baxiCtrl)
        {
            _baxiCtrl = baxiCtrl;

            _bInitialized = false;

            _traceLevel = enTraceLevel.LOG_NEVER;

            _logFilePath = "";
            _logFilePrefix = "";

            // The delimiter must match the platform because WriteToLog joins the path and file
            // name by plain string concatenation.
            if (Conversions.IsRunningLinux())
            {
                _directoryDelimiter = "/";
            }
            else
            {
                _directoryDelimiter = @"\";
            }
        }

        /// <summary>
        /// Returns true if the directory already exists or was created, including any missing
        /// parent directories. Any exception, such as a bad path or missing permission, gives false
        /// instead of propagating.
        /// </summary>
        private bool CreateLogDir(string logFilePath)
        {
            bool bResult = true;

            // Constructing DirectoryInfo sits outside the try block, so an exception thrown here
            // is not turned into a false result.
            System.IO.DirectoryInfo Dir = new System.IO.DirectoryInfo(logFilePath);

            try
            {
                if (!Dir.Exists)
                {

                    Dir.Create();
                }
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Only the time of day is stamped on each line; the date is carried by the file name.
        /// Every line ends with Environment.NewLine, so a header made of many such lines
        /// concatenates cleanly.
        /// </summary>
        private String GetLogFileLine(String data)
        {
            DateTime now = System.DateTime.Now;
            // TimeSpan's default format gives hh:mm:ss followed by seven fractional digits, for
            // example 14:05:09.1234567.
            string timeStamp = now.TimeOfDay.ToString();

            return timeStamp + "  :  " +
                data + Environment.NewLine;
        }

        /// <summary>
        /// Null or empty gives an empty string; any other value gives the same fixed run of
        /// asterisks whatever its length. The header therefore shows whether a secret is set but
        /// never its content or length.
        /// </summary>
        private static String MaskSecret(String value)
        {
            return String.IsNullOrEmpty(value) ? "" : "********";
        }

        /// <summary>
        /// Builds the settings dump written at the top of each new log file, reading the
        /// controller's public properties at the moment of writing. Secret values go through
        /// MaskSecret.
        /// </summary>
        private String GetHeader()
        {
            String header = GetLogFileLine(_baxiCtrl.Version);
            // Shows the ini path left by the last lookup, which may be the terminal-specific file
            // rather than the shared baxi.ini.
            header = header + GetLogFileLine("PATH: " + _pathForBaxiIni);
            header = header + GetLogFileLine("BAXI------------------------------------------------");
            header = header + GetLogFileLine("LogFilePath            = " + _baxiCtrl.LogFilePath);
            header = header + GetLogFileLine("LogFilePrefix          = " + _baxiCtrl.LogFilePrefix);
            header = header + GetLogFileLine("LogAutoDeleteDays      = " + _baxiCtrl.LogAutoDeleteDays);
            header = header + GetLogFileLine("TraceLevel             = " + _baxiCtrl.TraceLevel);
            header = header + GetLogFileLine("DeviceString           = " + _baxiCtrl.DeviceString);
            header = header + GetLogFileLine("TERMINAL--------------------------------------------");
            header = header + GetLogFileLine("BaudRate               = " + _baxiCtrl.BaudRate);
            header = header + GetLogFileLine("ComPort                = " + _baxiCtrl.ComPort);
            header = header + GetLogFileLine("PowerCycleCheck        = " + _baxiCtrl.PowerCycleCheck);
            header = header + GetLogFileLine("TidSupervision         = " + _baxiCtrl.TidSupervision);
            header = header + GetLogFileLine("HOST------------------------------------------------");
            header = header + GetLogFileLine("HostPort               = " + _baxiCtrl.HostPort);
            header = header + GetLogFileLine("HostIpAddress          = " + _baxiCtrl.HostIpAddress);
            header = header + GetLogFileLine("DEVICEATTRIBUTES------------------------------------");
            header = header + GetLogFileLine("VendorInfoExtended     = " + _baxiCtrl.VendorInfoExtended);
            header = header + GetLogFileLine("CutterSupport          = " + _baxiCtrl.CutterSupport);
            header = header + GetLogFileLine("PrinterWidth           = " + _baxiCtrl.PrinterWidth);
            header = header + GetLogFileLine("DisplayWidth           = " + _baxiCtrl.DisplayWidth);
            header = header + GetLogFileLine("IndicateEotTrans       = " + _baxiCtrl.IndicateEotTransaction);
            header = header + GetLogFileLine("AutoGetCustomerInfo    = " + _baxiCtrl.AutoGetCustomerInfo);
            header = header + GetLogFileLine("TerminalReady          = " + _baxiCtrl.TerminalReady);
            header = header + GetLogFileLine("UseDisplayTextID       = " + _baxiCtrl.UseDisplayTextID);
            header = header + GetLogFileLine("UseExtendedLocalMode   = " + _baxiCtrl.UseExtendedLocalMode);
            header = header + GetLogFileLine("UseSplitDisplayText    = " + _baxiCtrl.UseSplitDisplayText);
            header = header + GetLogFileLine("Use2KBuffer            = " + _baxiCtrl.Use2KBuffer);
            header = header + GetLogFileLine("AlwaysUseTotalAmountInExtendedLM = " + _baxiCtrl.AlwaysUseTotalAmountInExtendedLM);
            header = header + GetLogFileLine("TCPIPSERVER--    ---------------------------------------");
            header = header + GetLogFileLine("SocketListener         = " + _baxiCtrl.SocketListener);
            header = header + GetLogFileLine("SocketListenerPort     = " + _baxiCtrl.SocketListenerPort);
            header = header + GetLogFileLine("SocketListenerAddress     = " + _baxiCtrl.SocketListenerAddress);
            header = header + GetLogFileLine("BluetoothTunnel        = " + _baxiCtrl.BluetoothTunnel);
            header = header + GetLogFileLine("LinkControlTimeout        = " + _baxiCtrl._LinkControlTimeout);
            header = header + GetLogFileLine("PinByPass              = " + _baxiCtrl.PinByPass);
            header = header + GetLogFileLine("EnableECR              = " + _baxiCtrl.EnableEcrForm);

            header = header + GetLogFileLine("OTHER--    ---------------------------------------");
            header = header + GetLogFileLine("AutoGetCustomerInfo    = " + _baxiCtrl.AutoGetCustomerInfo);
            header = header + GetLogFileLine("BeaconServiceUUID      = " + _baxiCtrl.BeaconServiceUUID);
            header = header + GetLogFileLine("BLESerialPort          = " + _baxiCtrl.BLESerialPort);
            header = header + GetLogFileLine("ClientID               = " + _baxiCtrl.ClientID);
            header = header + GetLogFileLine("CurrencyCode           = " + _baxiCtrl.CurrencyCode);
            header = header + GetLogFileLine("EcrFormLanguage        = " + _baxiCtrl.EcrFormLanguage);
            header = header + GetLogFileLine("LedEnabled             = " + _baxiCtrl.LedEnabled);
            header = header + GetLogFileLine("MerchantId             = " + _baxiCtrl.MerchantId);
            header = header + GetLogFileLine("MerchantUrl            = " + _baxiCtrl.MerchantUrl);
            header = header + GetLogFileLine("MethodRejectCode       = " + _baxiCtrl.MethodRejectCode);
            header = header + GetLogFileLine("MethodRejectInfo       = " + _baxiCtrl.MethodRejectInfo);
            header = header + GetLogFileLine("MobileInfra            = " + _baxiCtrl.MobileInfra);
            header = header + GetLogFileLine("MsgRouterIpAddress     = " + _baxiCtrl.MsgRouterIpAddress);
            header = header + GetLogFileLine("MsgRouterOn            = " + _baxiCtrl.MsgRouterOn);
            header = header + GetLogFileLine("MsgRouterPort          = " + _baxiCtrl.MsgRouterPort);
            header = header + GetLogFileLine("MultiCurrencyPath      = " + _baxiCtrl.MultiCurrencyPath);
            header = header + GetLogFileLine("MultiInstanceConfigFile= " + _baxiCtrl.MultiInstanceConfigFile);
            header = header + GetLogFileLine("PaymentUrl             = " + _baxiCtrl.PaymentUrl);
            header = header + GetLogFileLine("PowerCycleCheck        = " + _baxiCtrl.PowerCycleCheck);
            header = header + GetLogFileLine("PreventLoyaltyFromPurchase= " + _baxiCtrl.PreventLoyaltyFromPurchase);
            header = header + GetLogFileLine("SerialDriver           = " + _baxiCtrl.SerialDriver);
            header = header + GetLogFileLine("TerminalDeviceData_TLD = " + _baxiCtrl.TerminalDeviceData_TLD);
            header = header + GetLogFileLine("TerminalID             = " + _baxiCtrl.TerminalID);
            header = header + GetLogFileLine("TerminalSwVersion      = " + _baxiCtrl.TerminalSwVersion);
            header = header + GetLogFileLine("TermType               = " + _baxiCtrl.TermType);
            header = header + GetLogFileLine("Token                  = " + MaskSecret(_baxiCtrl.Token));
            header = header + GetLogFileLine("UseMultiCurrency       = " + _baxiCtrl.UseMultiCurrency);
            header = header + GetLogFileLine("UseMultiInstance       = " + _baxiCtrl.UseMultiInstance);

            header = header + GetLogFileLine("EnableStoreBox          = " + _baxiCtrl.EnableStoreBox);
            header = header + GetLogFileLine("StoreBoxAPIHost         = " + _baxiCtrl.StoreBoxAPIHost);
            header = header + GetLogFileLine("StoreBoxAuthToken       = " + MaskSecret(_baxiCtrl.StoreBoxAuthToken));
            return header;
        }

        /// <summary>
        /// Builds prefix_YYYY_MM_DD.log from the current local date, with month and day padded to
        /// two digits, so month 3 and day 7 become 03 and 07. Because it is computed on each write,
        /// logging moves to a new file when the date changes.
        /// </summary>
        private string GetBaxiLogFileName()
        {
            DateTime thisDay = System.DateTime.Now;
            string strBaxiLogFileName = _logFilePrefix + "_" +
                                         thisDay.Year.ToString() + "_" +
                                         thisDay.Month.ToString("D2") + "_" +
                                         thisDay.Day.ToString("D2") + ".log";
            return strBaxiLogFileName;
        }

        /// <summary>
        /// Parses the whole ini file again on every call and returns the value for one key, or an
        /// empty string. A file named terminalId_baxi.ini in the BaxiIniFiles subfolder replaces
        /// the shared baxi.ini when it exists. Both the path used and the parsed dictionary are
        /// kept in static fields.
        /// </summary>
        private static string GetIniFileEntryValueStr(string iniFileKey, string terminalId)
        {
            string resultValue = "";
            string path_delimiter = "";

            if (Conversions.IsRunningLinux())
            {
                _pathForBaxiIni = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "/baxi.ini";
                path_delimiter = "/";
            }
            else
            {
                _pathForBaxiIni = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\baxi.ini";
                path_delimiter = @"\";
            }

            // With an empty terminalId the name becomes just _baxi.ini, so such a file in the
            // BaxiIniFiles folder would be picked up.
            string specificIniPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + path_delimiter + "BaxiIniFiles" + path_delimiter + terminalId + "_baxi.ini";

            if (System.IO.File.Exists(specificIniPath))
            {
                _pathForBaxiIni = specificIniPath;
            }

            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(_pathForBaxiIni))
                {
                    // A new dictionary is created only once the file has opened. If opening fails,
                    // the exception is swallowed and the dictionary from an earlier call, if there
                    // is one, answers the lookup.
                    _iniFileKeyValues = new Dictionary<string, string>();
                    // Added before any file line is read, so a TerminalID entry in the file is
                    // ignored (duplicate keys are skipped) and the lookup returns the caller's
                    // terminalId.
                    _iniFileKeyValues.Add("TerminalID", terminalId);
                    while (sr.Peek() > -1)
                    {
                        string line = sr.ReadLine();
                        // Only lines beginning with # count as comments; blank lines and section
                        // headers fall through to the split below and are dropped because they
                        // don't produce exactly two parts.
                        if (!line.StartsWith("#"))
                        {
                            // A line must contain exactly one '='. For example, HostPort=9670
                            // gives key HostPort and value 9670, while a value containing '='
                            // makes the line be skipped. Key and value are not trimmed, so spaces
                            // around '=' become part of them.
                            string[] keyAndValue = line.Split('=');
                            // The first occurrence of a key wins; later duplicates are ignored.
                            if (keyAndValue.Length == 2 && !_iniFileKeyValues.ContainsKey(keyAndValue[0]))
                            {
                                _iniFileKeyValues.Add(keyAndValue[0], keyAndValue[1]);
                            }
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception)
            {
            }

            if (_iniFileKeyValues != null && _iniFileKeyValues.ContainsKey(iniFileKey))
            {
                resultValue = _iniFileKeyValues[iniFileKey];
            }

            return resultValue;

        }

        /// <summary>
        /// Returns the value to store for a string property. If the current value is empty, or a
        /// terminal ID is given, the ini value is used, and a missing or empty ini entry gives an
        /// empty string even when the current value was set. Otherwise the current value is kept
        /// unchanged.
        /// </summary>
        private static string GetStringPropertyFromIniFile(string currentPropertyValue, string iniFileKey, string terminalID)
        {
            string resultValue = "";

            // A non-empty terminalID forces the ini lookup, so a per-terminal file overrides
            // values already set on the controller.
            if ((currentPropertyValue == "") || (terminalID != ""))

            {
                string iniValue = GetIniFileEntryValueStr(iniFileKey, terminalID);

                if (iniValue != "")
                {
                    // Removes any run of leading and trailing double quotes, so "COM3" becomes
                    // COM3. Quotes inside the value are kept.
                    resultValue = iniValue.TrimStart('"').TrimEnd('"');
                }
            }
            else
            {
                resultValue = currentPropertyValue;
            }
            return resultValue;
        }

        /// <summary>
        /// Integer counterpart of GetStringPropertyFromIniFile, using -1 as the unset marker. The
        /// ini is consulted when the current value is -1 or a terminal ID is given. A missing,
        /// empty or unparsable entry gives -1, so 9600 yields 9600 but abc yields -1.
        /// </summary>
        private static int GetIntPropertyFromIniFile(int currentPropertyValue, string iniFileKey, string terminalID)
        {
            int resultValue = -1;

            if ((currentPropertyValue == -1) || (terminalID != ""))

            {
                string iniValue = GetIniFileEntryValueStr(iniFileKey, terminalID);

                if (iniValue != "")
                {
                    try
                    {
                        // Int32.Parse throws on text such as 12a or on values outside the int
                        // range; the catch leaves the result at -1.
                        resultValue = Int32.Parse(iniValue);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                resultValue = currentPropertyValue;
            }
            return resultValue;
        }

        /// <summary>
        /// Stores the trace level, directory and prefix, then reports whether logging can proceed.
        /// traceLevel is cast straight to the enum without a range check.
        /// </summary>
        internal bool Initialize(int traceLevel, String logFilePath, String logFilePrefix)
        {
            _traceLevel = (enTraceLevel)traceLevel;

            _logFilePath = logFilePath;
            _logFilePrefix = logFilePrefix;

            if (_traceLevel == enTraceLevel.LOG_NEVER)
            {
                _bInitialized = true; // We will not log since LOG_NEVER, so we say OK
            }
            else
            {
                // If the directory can't be created, _bInitialized keeps whatever value it had
                // before this call, and that value is returned.
                if (CreateLogDir(_logFilePath) == true)
                {
                    _bInitialized = true;
                }
            }

            return _bInitialized;
        }

        /// <summary>
        /// Turns off all further writes until Initialize is called again; the stored level and
        /// paths are left as they are.
        /// </summary>
        internal void Reset()
        {
            _bInitialized = false;
        }

        /// <summary>
        /// Fills a BaxiCtrl's private fields from the ini file unless the application marked them
        /// as set manually. Each property triggers a separate full read of the file through
        /// GetIniFileEntryValueStr. Defaults are applied afterwards in every case, including when
        /// nothing was read.
        /// </summary>
        internal static void ReadPropertiesFromIniFile(BaxiCtrl b)
        {

            string terminalID = b._TerminalID;

            // Allow App to use some BAXI properties
            if (b._BaxiPropertiesManuallySet == false)
            {
                // The shared baxi.ini must exist for any ini reading to happen, even when a
                // terminal-specific file is present.
                if ((Conversions.IsRunningLinux() == false && System.IO.File.Exists(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\baxi.ini") == true) ||
                    (Conversions.IsRunningLinux() == true && System.IO.File.Exists(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "/baxi.ini") == true))
                {
                    b._TerminalID = terminalID;
                    // The ini prefix is held in a local variable and assigned at the end, so it
                    // can be compared there with the prefix the controller had before this method
                    // ran.
                    string logFilePrefix = GetStringPropertyFromIniFile(b._LogFilePrefix, "LogFilePrefix", terminalID);

                    b._LogFilePath = GetStringPropertyFromIniFile(b._LogFilePath, "LogFilePath", terminalID);

                    b._HostIpAddress = GetStringPropertyFromIniFile(b._HostIpAddress, "HostIpAddress", terminalID);
                    b._VendorInfoExtended = GetStringPropertyFromIniFile(b._VendorInfoExtended, "VendorInfoExtended", terminalID);

                    b._BaudRate = GetIntPropertyFromIniFile(b._BaudRate, "BaudRate", terminalID);
                    b._HostPort = GetIntPropertyFromIniFile(b._HostPort, "HostPort", terminalID);
                    b._TraceLevel = GetIntPropertyFromIniFile(b._TraceLevel, "TraceLevel", terminalID);
                    b._ComPort = GetIntPropertyFromIniFile(b._ComPort, "ComPort", terminalID);
                    b._DeviceString = GetStringPropertyFromIniFile(b._DeviceString, "DeviceString", terminalID);
                    b._IndicateEotTransaction = GetIntPropertyFromIniFile(b._IndicateEotTransaction, "IndicateEotTransaction", terminalID);
                    b._CutterSupport = GetIntPropertyFromIniFile(b._CutterSupport, "CutterSupport", terminalID);
                    b._PrinterWidth = GetIntPropertyFromIniFile(b._PrinterWidth, "PrinterWidth", terminalID);
                    b._DisplayWidth = GetIntPropertyFromIniFile(b._DisplayWidth, "DisplayWidth", terminalID);
                    b._PowerCycleCheck = GetIntPropertyFromIniFile(b._PowerCycleCheck, "PowerCycleCheck", terminalID);
                    b._TidSupervision = GetIntPropertyFromIniFile(b._TidSupervision, "TidSupervision", terminalID);
                    b._AutoGetCustomerInfo = GetIntPropertyFromIniFile(b._AutoGetCustomerInfo, "AutoGetCustomerInfo", terminalID);
                    b._TerminalReady = GetIntPropertyFromIniFile(b._TerminalReady, "TerminalReady", terminalID);
                    b._UseDisplayTextID = GetIntPropertyFromIniFile(b._UseDisplayTextID, "UseDisplayTextID", terminalID);
                    b._UseExtendedLocalMode = GetIntPropertyFromIniFile(b._UseExtendedLocalMode, "UseExtendedLocalMode", terminalID);


                    b._SerialDriver = GetStringPropertyFromIniFile(b._SerialDriver, "SerialDriver", terminalID);

                    b._MsgRouterOn = GetIntPropertyFromIniFile(b._MsgRouterOn, "MsgRouterOn", terminalID);
                    b._MsgRouterPort = GetIntPropertyFromIniFile(b._MsgRouterPort, "MsgRouterPort", terminalID);
                    b._MsgRouterIpAddress = GetStringPropertyFromIniFile(b._MsgRouterIpAddress, "MsgRouterIpAddress", terminalID);
                    b._UseSplitDisplayText = GetIntPropertyFromIniFile(b._UseSplitDisplayText, "UseSplitDisplayText", terminalID);
                    b._SocketListener = GetIntPropertyFromIniFile(b._SocketListener, "SocketListener", terminalID);
                    b._SocketListenerPort = GetIntPropertyFromIniFile(b._SocketListenerPort, "SocketListenerPort", terminalID);
                    b._SocketListenerAddress = GetStringPropertyFromIniFile(b._SocketListenerAddress, "SocketListenerAddress", terminalID);
                    b._Use2KBuffer = GetIntPropertyFromIniFile(b._Use2KBuffer, "Use2KBuffer", terminalID);


                    b._logAutoDeleteDays = GetIntPropertyFromIniFile(b._logAutoDeleteDays, "LogAutoDeleteDays", terminalID);
                    b._AlwaysUseTotalAmountInExtendedLM = GetIntPropertyFromIniFile(b._AlwaysUseTotalAmountInExtendedLM, "AlwaysUseTotalAmountInExtendedLM", terminalID);
                    b._ClientID = GetStringPropertyFromIniFile(b.ClientID, "ClientID", terminalID);
                    b._MultiInstanceConfigFile = GetStringPropertyFromIniFile(b._MultiInstanceConfigFile, "MultiInstanceConfigFile", terminalID);
                    b._UseMultiInstance = GetIntPropertyFromIniFile(b._UseMultiInstance, "UseMultiInstance", terminalID);
                    b._BluetoothTunnel = GetIntPropertyFromIniFile(b._BluetoothTunnel, "BluetoothTunnel", terminalID);
                    b._MobileInfra = GetIntPropertyFromIniFile(b._MobileInfra, "MobileInfra", terminalID);

                    b._BeaconServiceUUID = GetStringPropertyFromIniFile(b._BeaconServiceUUID, "BeaconServiceUUID", terminalID);
                    b._MerchantUrl = GetStringPropertyFromIniFile(b._MerchantUrl, "MerchantUrl", terminalID);
                    b._PaymentUrl = GetStringPropertyFromIniFile(b._PaymentUrl, "PaymentUrl", terminalID);
                    b._Token = GetStringPropertyFromIniFile(b._Token, "Token", terminalID);
                    b._MerchantId = GetStringPropertyFromIniFile(b._MerchantId, "MerchantId", terminalID);
                    b._CurrencyCode = GetStringPropertyFromIniFile(b._CurrencyCode, "CurrencyCode", terminalID);
                    b._BLESerialPort = GetStringPropertyFromIniFile(b._BLESerialPort, "BLESerialPort", terminalID);
                    b._LedEnabled = GetIntPropertyFromIniFile(b._LedEnabled, "LedEnabled", terminalID);
                    b._UseMultiCurrency = GetIntPropertyFromIniFile(b._UseMultiCurrency, "UseMultiCurrency", terminalID);
                    b._MultiCurrencyPath = GetStringPropertyFromIniFile(b._MultiCurrencyPath, "MultiCurrencyPath", terminalID);
                    b._EnableEcrForm = GetIntPropertyFromIniFile(b._EnableEcrForm, "EnableEcrForm", terminalID);
                    b._PreventLoyaltyFromPurchase = GetIntPropertyFromIniFile(b._PreventLoyaltyFromPurchase, "PreventLoyaltyFromPurchase", terminalID);
                    b._EcrFormLanguage = GetStringPropertyFromIniFile(b._EcrFormLanguage, "EcrFormLanguage", terminalID);
                    b._PinByPass = GetIntPropertyFromIniFile(b._PinByPass, "PinByPass", terminalID);
                    b._LinkControlTimeout = GetIntPropertyFromIniFile(b._LinkControlTimeout, "LinkControlTimeout", terminalID);
                    b._DelegateCommunication = GetIntPropertyFromIniFile(b._DelegateCommunication, "DelegateCommunication", terminalID);

                    b._EnableStoreBox = GetIntPropertyFromIniFile(b._EnableStoreBox, "EnableStoreBox", terminalID);                    
                    b._StoreBoxAPIHost =  GetStringPropertyFromIniFile(b._StoreBoxAPIHost, "StoreBoxAPIHost", terminalID);
                    b._StoreBoxAuthToken = GetStringPropertyFromIniFile(b._StoreBoxAuthToken, "StoreBoxAuthToken", terminalID);


                    // Appends the client ID to the ini prefix only when multi-instance is on and
                    // the controller's previous prefix differs from the ini value. For example, a
                    // previous prefix of empty, an ini prefix of baxi and a ClientID of A1 give
                    // baxiA1, which keeps each instance's log files separate. UseMultiInstance is
                    // read after it has been loaded above.
                    if ((!b._LogFilePrefix.Equals(logFilePrefix)) && (b.UseMultiInstance == 1))
                    {
                        b._LogFilePrefix = logFilePrefix + b.ClientID;
                    }
                    else
                    {
                        b._LogFilePrefix = logFilePrefix;
                    }
                }
            }
            // Runs on every path, so values left empty or at -1 by the ini file, or by a manually
            // configured controller, still go through the defaults.
            PopulateDefaultValues(b);
        }

        /// <summary>
        /// Passes each field's current value to DefaultValues together with its key and stores
        /// whatever comes back. The set of keys here is not the same as the set read from the ini
        /// file above.
        /// </summary>
        private static void PopulateDefaultValues(BaxiCtrl b)
        {
            DefaultValues defaults = new DefaultValues();

            b.LogFilePrefix = defaults.GetStringDefaultValue("LogFilePrefix", b.LogFilePrefix);

            b._LogFilePath = defaults.GetStringDefaultValue("LogFilePath", b._LogFilePath);

            b._HostIpAddress = defaults.GetStringDefaultValue("HostIpAddress", b._HostIpAddress);
            b._VendorInfoExtended = defaults.GetStringDefaultValue("VendorInfoExtended", b._VendorInfoExtended);

            b._BaudRate = defaults.GetIntDefaultValue("BaudRate", b._BaudRate);
            b._HostPort = defaults.GetIntDefaultValue("HostPort", b._HostPort);
            b._TraceLevel = defaults.GetIntDefaultValue("TraceLevel", b._TraceLevel);
            b._ComPort = defaults.GetIntDefaultValue("ComPort", b._ComPort);
            b._DeviceString = defaults.GetStringDefaultValue("DeviceString", b._DeviceString);
            b._IndicateEotTransaction = defaults.GetIntDefaultValue("IndicateEotTransaction", b._IndicateEotTransaction);
            b._CutterSupport = defaults.GetIntDefaultValue("CutterSupport", b._CutterSupport);
            b._PrinterWidth = defaults.GetIntDefaultValue("PrinterWidth", b._PrinterWidth);
            b._DisplayWidth = defaults.GetIntDefaultValue("DisplayWidth", b._DisplayWidth);
            b._PowerCycleCheck = defaults.GetIntDefaultValue("PowerCycleCheck", b._PowerCycleCheck);
            b._TidSupervision = defaults.GetIntDefaultValue("TidSupervision", b._TidSupervision);
            b._AutoGetCustomerInfo = defaults.GetIntDefaultValue("AutoGetCustomerInfo", b._AutoGetCustomerInfo);
            b._TerminalReady = defaults.GetIntDefaultValue("TerminalReady", b._TerminalReady);
            b._UseDisplayTextID = defaults.GetIntDefaultValue("UseDisplayTextID", b._UseDisplayTextID);
            b._UseExtendedLocalMode = defaults.GetIntDefaultValue("UseExtendedLocalMode", b._UseExtendedLocalMode);


            b._SerialDriver = defaults.GetStringDefaultValue("SerialDriver", b._SerialDriver);

            b._MsgRouterOn = defaults.GetIntDefaultValue("MsgRouterOn", b._MsgRouterOn);
            b._MsgRouterPort = defaults.GetIntDefaultValue("MsgRouterPort", b._MsgRouterPort);
            b._MsgRouterIpAddress = defaults.GetStringDefaultValue("MsgRouterIpAddress", b._MsgRouterIpAddress);
            b._UseSplitDisplayText = defaults.GetIntDefaultValue("UseSplitDisplayText", b._UseSplitDisplayText);
            b._SocketListener = defaults.GetIntDefaultValue("SocketListener", b._SocketListener);
            b._SocketListenerPort = defaults.GetIntDefaultValue("SocketListenerPort", b._SocketListenerPort);
            b._DelegateCommunication = defaults.GetIntDefaultValue("DelegateCommunication", b._DelegateCommunication);
            b._Use2KBuffer = defaults.GetIntDefaultValue("Use2KBuffer", b._Use2KBuffer);


            b._logAutoDeleteDays = defaults.GetIntDefaultValue("LogAutoDeleteDays", b._logAutoDeleteDays);
            b._AlwaysUseTotalAmountInExtendedLM = defaults.GetIntDefaultValue("AlwaysUseTotalAmountInExtendedLM", b._AlwaysUseTotalAmountInExtendedLM);
            b._ClientID = defaults.GetStringDefaultValue("ClientID", b._ClientID);
            b._MultiInstanceConfigFile = defaults.GetStringDefaultValue("MultiInstanceConfigFile", b._MultiInstanceConfigFile);
            b._UseMultiInstance = defaults.GetIntDefaultValue("UseMultiInstance", b._UseMultiInstance);
            b._BluetoothTunnel = defaults.GetIntDefaultValue("BluetoothTunnel", b._BluetoothTunnel);

            b._UseMultiCurrency = defaults.GetIntDefaultValue("UseMultiCurrency", b._UseMultiCurrency);
            b._MultiCurrencyPath = defaults.GetStringDefaultValue("MultiCurrencyPath", b._MultiCurrencyPath);
            b._EnableEcrForm = defaults.GetIntDefaultValue("EnableEcrForm", b._EnableEcrForm);
            b._PreventLoyaltyFromPurchase = defaults.GetIntDefaultValue("PreventLoyaltyFromPurchase", b._PreventLoyaltyFromPurchase);
            b._EcrFormLanguage = defaults.GetStringDefaultValue("EcrFormLanguage", b._EcrFormLanguage);
            b._PinByPass = defaults.GetIntDefaultValue("PinByPass", b._PinByPass);
            b._LinkControlTimeout = defaults.GetIntDefaultValue("LinkControlTimeout", b._LinkControlTimeout);

            b._EnableStoreBox = defaults.GetIntDefaultValue("EnableStoreBox", b._EnableStoreBox);
            b._StoreBoxAPIHost = defaults.GetStringDefaultValue("StoreBoxAPIHost", b._StoreBoxAPIHost);
            b._StoreBoxAuthToken = defaults.GetStringDefaultValue("StoreBoxAuthToken", b._StoreBoxAuthToken);

        }

        /// <summary>
        /// Static, so every FileAccess instance and every lookup share one parsed ini dictionary;
        /// it stays null until a file has been read successfully.
        /// </summary>
        private static Dictionary<String, String> _iniFileKeyValues;
        /// <summary>
        /// Per-instance lock, so it serialises only the writes made through this object. Two
        /// instances pointed at the same file are not coordinated by it.
        /// </summary>
        private object _lockThis = new object();

        /// <summary>
        /// Appends one timestamped line if the instance is initialised and the level passes the
        /// filter. All I/O errors are swallowed, so a failure to log never reaches the caller.
        /// </summary>
        internal void WriteToLog(enTraceLevel tracelevel, String text, bool bAddHeader)
        {
            if (_bInitialized == false)
            {
                return;
            }

            lock (_lockThis)
            {
                // For example, with _traceLevel set to a mid level, messages at that level or any
                // lower enum value are written, and higher, more detailed levels are dropped.
                if ((_traceLevel != enTraceLevel.LOG_NEVER) && (tracelevel <= _traceLevel))
                {
                    String strBaxiLogFilePath = _logFilePath + _directoryDelimiter + GetBaxiLogFileName();

                    // A file that doesn't exist yet is a new day's log, so it gets a header even
                    // when the caller didn't ask for one.
                    if (System.IO.File.Exists(strBaxiLogFilePath) == false)
                    {
                        bAddHeader = true;
                    }
                    try
                    {
                        using (StreamWriter outputFile = new StreamWriter(strBaxiLogFilePath, true))
                        {
                            if (bAddHeader == true)
                            {
                                outputFile.Write(GetHeader());
                            }
                            outputFile.Write(GetLogFileLine(text));
                            outputFile.Close();

                            // Pruning runs only when a header was written, which is at least once
                            // per new daily file, so it doesn't scan the directory on every line.
                            if (bAddHeader == true)
                            {
                                // Delete old logs...
                                deleteObsoleteLogs();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes .log files in the log directory whose last write time is older than
        /// LogAutoDeleteDays days. It returns false only if an exception occurred during the scan
        /// or a deletion.
        /// </summary>
        private bool deleteObsoleteLogs()
        {
            bool bResult = true;

            DirectoryInfo Dir = new DirectoryInfo(_logFilePath);

            try
            {

                // Zero or a negative value, including the -1 unset marker, turns pruning off.
                if (_baxiCtrl.LogAutoDeleteDays > 0)
                {

                    if (Dir.Exists)
                    {
                        // Matches every .log file in the directory, not only files carrying this
                        // instance's prefix.
                        FileInfo[] files = Dir.GetFiles("*.log");

                        // With LogAutoDeleteDays = 30, the cutoff is the current time minus 30
                        // days, so a file last written 31 days ago is deleted and one written 29
                        // days ago is kept.
                        DateTime cutoff = System.DateTime.Now.AddDays(-_baxiCtrl.LogAutoDeleteDays);
                        foreach (System.IO.FileInfo f in files)
                        {
                            if (f.LastWriteTime < cutoff)
                            {
                                f.Delete();
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }


        /// <summary>
        /// Returns -1 when the client ID can be used, meaning it is non-empty and no line of the
        /// config file equals it ignoring case. A missing file or a read error also gives -1. A
        /// match or an empty ID gives a MethodReject code.
        /// </summary>
        internal static int CheckMultiInstanceClientID(string clientID, string configFile)
        {
            int retVal = -1;

            if (!String.IsNullOrEmpty(clientID))
            {
                try
                {
                    if (System.IO.File.Exists(configFile))
                    {
                        string[] lines = System.IO.File.ReadAllLines(configFile);
                        foreach (string line in lines)
                        {
                            // The whole line must match, so leading or trailing spaces in the file
                            // prevent a match.
                            if (line.ToUpper().Equals(clientID.ToUpper()))
                            {
                                retVal = MethodReject.MULTI_INSTANCE_CLIENTID_IN_USE; //  DuplicateClientIDinUISession = 7602
                                return retVal;
                            }
                        }
                    }
                }
                catch
                {
                }

            }
            else
            {
                retVal = MethodReject.MULTI_INSTANCE_CLIENTID_NOT_EXISTING; // InvaidClientIDFormat
            }
            return retVal;
        }

        /// <summary>
        /// Appends the ID as a new line, creating the file and its directory when needed. Any I/O
        /// error is swallowed, so the caller gets no sign that the ID was not recorded.
        /// </summary>
        internal static void WriteClientIDToFile(string clientID, string configFile)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(configFile));
                using (StreamWriter outputFile = new StreamWriter(configFile, true))
                {

                    outputFile.WriteLine(clientID);
                    outputFile.Close();
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every line exactly equal to clientID, with case and whitespace counted. This
        /// comparison is stricter than the case-insensitive check in CheckMultiInstanceClientID.
        /// Errors are swallowed and leave the config file as it was.
        /// </summary>
        internal static void RemoveClientIDFromFile(string clientID, string configFile)
        {
            string tempFile = null;
            try
            {
                // The remaining lines are written to a temp file that then replaces the original.
                // If an error occurs part way through, the original file is left as it was and
                // the temp file is deleted.
                tempFile = Path.GetTempFileName();
                // Both streams are disposed when this using block ends, so the files are closed
                // before the original is deleted and the temp file moved into its place.
                using (var sr = new StreamReader(configFile))
                using (var sw = new StreamWriter(tempFile))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line != clientID)
                            sw.WriteLine(line);
                    }
                }

                // File.Move fails if the target still exists, so the original has to be deleted
                // first.
                System.IO.File.Delete(configFile);
                System.IO.File.Move(tempFile, configFile);
            }
            catch
            {
                // Clean-up of the temp file is guarded separately so that a second failure here is
                // also swallowed.
                try { if (tempFile != null) System.IO.File.Delete(tempFile); } catch { }
            }
        }
    }
}
