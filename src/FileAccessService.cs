using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Per-instance logging setup plus reading of ini settings. The ini key/value cache and the ini
    /// path are static, so all instances share them.
    /// </summary>
    public class FileAccessService
    {
        private bool _bInitialized;
        private EnTraceLevel _traceLevel;
        private readonly string _directoryDelimiter;
        private string _logFilePath;
        private bool _delegateCommunication;
        private string _terminalId;
        private bool _readFromTemplate;
        private static string _pathForBaxiIni = "";
        private static Dictionary<string, string> _iniFileKeyValues;
        private static readonly object _clientIdFileLock = new object();
        public bool IsInitialized { get { return _bInitialized; } }


        public FileAccessService()
        {
            _bInitialized = false;
            // The path separator is fixed once, at construction, from the OS check.
            _directoryDelimiter = Conversions.IsRunningLinux() ? "/" : "\\";
            _traceLevel = EnTraceLevel.LogAlways;
        }

        public EnTraceLevel EnTraceLevel { get { return _traceLevel; } }

        /// <summary>
        /// Only the first successful call has any effect. With LogNone no log directory is needed.
        /// Otherwise, if the directory cannot be created, the service stays uninitialized and the
        /// writer is not started, but the instance is already registered with FileWriter.
        /// </summary>
        public bool Initialize(BaxiCtrl baxi)
        {
            if (!_bInitialized)
            {
                _traceLevel = (EnTraceLevel)baxi.TraceLevel;
                _logFilePath = baxi.LogFilePath;
                _terminalId = baxi.TerminalID;
                _delegateCommunication = baxi.DelegateCommunication == 1;                
                FileWriter.Instance.AddOrUpdateBaxiInstance(baxi.TerminalID, baxi);
                if (_traceLevel == EnTraceLevel.LogNever)
                {
                    _bInitialized = true;
                }
                else
                {
                    if(CreateLogDir(_logFilePath))
                    {
                        _bInitialized = true;
                        FileWriter.Instance.StartWriting();
                    }
                }
                
            }
            return _bInitialized;
        }

        public void WriteToLog(EnTraceLevel traceLevel, BaxiLogFileNameSuffix suffix, string timeStamp, string message, string threadNumber, bool addHeader = false)
        {
            // A message is queued only when logging is on and its level is no more verbose than
            // the configured level.
            if (_traceLevel > EnTraceLevel.LogNever && traceLevel <= _traceLevel)
            {
                // The placeholder is swapped for this instance's terminal id before queuing, so
                // shared message text can name the right terminal.
                message = message.Replace("%terminalIdPH%", _terminalId);
                FileWriter.Instance.AddLogMessage(new LogMessage(traceLevel, suffix, _terminalId, timeStamp, threadNumber, message, addHeader), _delegateCommunication);
            } 
        }

        /// <summary>
        /// Builds a hex/ASCII trace of a byte buffer, 16 bytes per line, with "Tx" for sent data
        /// and "Rx" for received data.
        /// </summary>
        public static string HexDump(byte[] bytes, bool send)
        {
            if (bytes == null)
            {
                return "<null>";    // "empty" DD or stream
            }

            try {
                string tmp = ASCIIEncoding.ASCII.GetString (bytes);
                if (tmp.Contains ("\"iflag\":\"")) {
                    // replace value with *
                    string findstr = tmp.Substring (tmp.IndexOf ("\"iflag\":\""), 11);
                    tmp = tmp.Replace (findstr, "\"iflag\":\"*\"");
                    bytes = Encoding.ASCII.GetBytes (tmp);
                } else if (tmp.Contains ("\"iflag\":")) {
                    // replace value with *
                    string findstr = tmp.Substring (tmp.IndexOf ("\"iflag\":"), 9);
                    tmp = tmp.Replace (findstr, "\"iflag\":*");
                    bytes = Encoding.ASCII.GetBytes (tmp);
                }
                   
            }
            catch (Exception){
            }
    

            int bytesLength = bytes.Length;
            // Each output line holds 78 characters. For example, 20 bytes makes 2 lines, so the
            // capacity is 156.
            StringBuilder output = new StringBuilder((bytesLength + 15) / 16 * 78);
            char[] line = new char[78];
            for (int i = 0; i < 78; i++)
            {
                line[i] = ' ';
            }

            bool hideSensitiveData = false;
            // Hide content in Beep Request, Input Data Request and End application
            if (bytes.Length > 3 && bytes[2] == 0x49)
                hideSensitiveData = true;

            for (int bufpos = 0; bufpos < bytesLength; bufpos += 16)
            {
                if (send)
                    line[0] = 'T';
                else
                    line[0] = 'R';

                line[1] = 'x';
                line[2] = ':';
                // The offset is written as 4 hex digits, so offsets above 0xFFFF wrap in the
                // display.
                line[4] = HexChar((bufpos >> 12));
                line[5] = HexChar((bufpos >> 8));
                line[6] = HexChar((bufpos >> 4));
                line[7] = HexChar(bufpos);
                int hexPos = 11;
                int asciiPos = 60;
                for (int i = 0; i < 16; i++)
                {
                    if (bufpos + i >= bytesLength)
                    {
                        line[hexPos] = ' ';
                        line[hexPos + 1] = ' ';
                        line[asciiPos] = ' ';
                    }
                    else if (hideSensitiveData && bufpos >= 47)
                    {
                        line[hexPos] = '.';
                        line[hexPos + 1] = '.';
                        line[asciiPos] = '.';
                    }
                    else
                    {
                        byte ch = bytes[bufpos + i];
                        line[hexPos] = HexChar(ch >> 4);
                        line[hexPos + 1] = HexChar(ch);
                        // Control bytes below 32 print as a middle dot so the line layout stays
                        // intact.
                        line[asciiPos] = (ch >= 32 ? (char)ch : '\u00b7');
                    }
                    // Hex pairs are 3 columns apart, with one extra space after the ninth byte.
                    // The ASCII column starts at 60.
                    hexPos += i == 8 ? 4 : 3;
                    asciiPos++;
                }
                output.Append("\r\n");
                output.Append(line);
            }
            return output.ToString();
        }

        /// <summary>
        /// Only the low 4 bits are used, so callers can pass shifted values without masking them.
        /// </summary>
        private static char HexChar(int value)
        {
            value = value & 0xF;
            if (value >= 0x0 && value <= 0x9)
            {
                return (char)('0' + value);
            }
            else
            {
                return (char)('A' + (value - 0xA));
            }
        }

        /// <summary>
        /// Moves the FileWriter registration from the old terminal id to the new one, then adopts
        /// the new id for later log messages.
        /// </summary>
        public void UpdateBaxiInstance(BaxiCtrl newBaxi, string oldTerminalId)
        {
            FileWriter.Instance.UpdateBaxiInstance(newBaxi, oldTerminalId);
            _terminalId = newBaxi.TerminalID;
        }

        /// <summary>
        /// Returns false on any failure to check or create the directory. An existing directory
        /// counts as success.
        /// </summary>
        private bool CreateLogDir(string logFilePath)
        {
            bool result = true;
            DirectoryInfo logDir = new DirectoryInfo(logFilePath);
            try
            {
                if (!logDir.Exists)
                {
                    logDir.Create();
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Clearing the static ini cache affects every instance and forces the next lookup to
        /// reread the file.
        /// </summary>
        public void Reset()
        {
            _bInitialized = false;
            if (_iniFileKeyValues != null)
            {
                _iniFileKeyValues.Clear();
            }

            FileWriter.Instance.RemoveBaxiInstance(_terminalId);
            _terminalId = string.Empty;
        }

        /// <summary>
        /// Returns -1 when the id is not present (or the file cannot be read), 7601 for an empty
        /// id, and 7602 when the id is already listed. The comparison ignores case.
        /// </summary>
        internal int CheckMultiInstanceClientId(string clientId, string configFile)
        {
            var errorCode = -1;
            if (!string.IsNullOrEmpty(clientId))
            {
                try
                {
                    if (File.Exists(configFile))
                    {
                        var lines = File.ReadAllLines(configFile);
                        foreach (var line in lines)
                        {
                            if (line.ToUpper().Equals(clientId.ToUpper()))
                            {          
                                errorCode = 7602;
                                return errorCode;
                            }
                        }
                    }
                }
                catch { }

            }
            else
            {
                errorCode = 7601;
            }
            return errorCode;
        }

        internal void WriteClientIdToFile(string clientId, string configFile)
        {
            try
            {
                // A path with no directory part, such as a bare file name, is skipped, and nothing
                // is written.
                if (!string.IsNullOrEmpty(configFile))
                {
                    var directory = Path.GetDirectoryName(configFile);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);

                        // One lock for all instances, so appends from this process never meet
                        // on the open file.
                        lock (_clientIdFileLock)
                        {
                            // Opens in append mode, so each call adds one line.
                            using (var sw = new StreamWriter(configFile, true))
                            {
                                sw.WriteLine(clientId);
                            }
                        }
                        
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies every line except exact, case-sensitive matches to a temp file, then replaces the
        /// original with it. Any error is swallowed, and the temp file is then deleted.
        /// </summary>
        internal void RemoveClientIdFromFile(string clientId, string configFile)
        {
            string tempFile = null;
            try
            {
                tempFile = System.IO.Path.GetTempFileName();
                using (var sr = new StreamReader(configFile))
                using (var sw = new StreamWriter(tempFile))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line != clientId)
                            sw.WriteLine(line);
                    }
                }

                File.Delete(configFile);
                File.Move(tempFile, configFile);
            }
            catch
            {
                try { if (tempFile != null) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Properties are read from ini only when not set by hand. Defaults are always applied
        /// afterwards, and logging is initialized only when a terminal id exists.
        /// </summary>
        internal void ReadPropertiesFromIniFile(BaxiCtrl b)
        {
            _terminalId = b._TerminalID;
            if (!b._BaxiPropertiesManuallySet)
            {
                if (b.DelegateCommunication == 1 && string.IsNullOrEmpty(b.TerminalID))
                {
                    // Multi Instace mode is used and no tid
                    // baxiTemplate.ini file shall be used
                    _readFromTemplate = true;
                }
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Conversions.GetDirectoryDelimiter() + "BaxiIniFiles" + Conversions.GetDirectoryDelimiter() + _terminalId + "_baxi.ini";
                if ((!Conversions.IsRunningLinux() && File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\baxi.ini")) ||
                    (Conversions.IsRunningLinux() && File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/baxi.ini")) ||
                    (File.Exists(path) || _readFromTemplate))
                {
                    this.WriteToLog(EnTraceLevel.LogAlways, BaxiLogFileNameSuffix.Bax, DateTime.Now.TimeOfDay.ToString(), "Path :" + path, Thread.CurrentThread.ManagedThreadId.ToString(), false);
                    b._TerminalID = _terminalId;

                    // The prefix is kept apart from b._LogFilePrefix here because the choice below
                    // compares the ini value with the current one.
                    var tempLogFilePrefix = GetStringPropertyFromIniFile(b._LogFilePrefix, "LogFilePrefix", _terminalId);
                    b._LogFilePath = GetStringPropertyFromIniFile(b._LogFilePath, "LogFilePath", _terminalId);

                    b._HostIpAddress = GetStringPropertyFromIniFile(b._HostIpAddress, "HostIpAddress", _terminalId);
                    b._VendorInfoExtended = GetStringPropertyFromIniFile(b._VendorInfoExtended, "VendorInfoExtended", _terminalId);

                    b._BaudRate = GetIntPropertyFromIniFile(b._BaudRate, "BaudRate", _terminalId);
                    b._HostPort = GetIntPropertyFromIniFile(b._HostPort, "HostPort", _terminalId);
                    b._TraceLevel = GetIntPropertyFromIniFile(b._TraceLevel, "TraceLevel", _terminalId);
                    b._ComPort = GetIntPropertyFromIniFile(b._ComPort, "ComPort", _terminalId);
                    b._DeviceString = GetStringPropertyFromIniFile(b._DeviceString, "DeviceString", _terminalId);
                    b._IndicateEotTransaction = GetIntPropertyFromIniFile(b._IndicateEotTransaction, "IndicateEotTransaction", _terminalId);
                    b._CutterSupport = GetIntPropertyFromIniFile(b._CutterSupport, "CutterSupport", _terminalId);
                    b._PrinterWidth = GetIntPropertyFromIniFile(b._PrinterWidth, "PrinterWidth", _terminalId);
                    b._DisplayWidth = GetIntPropertyFromIniFile(b._DisplayWidth, "DisplayWidth", _terminalId);
                    b._PowerCycleCheck = GetIntPropertyFromIniFile(b._PowerCycleCheck, "PowerCycleCheck", _terminalId);
                    b._TidSupervision = GetIntPropertyFromIniFile(b._TidSupervision, "TidSupervision", _terminalId);
                    b._AutoGetCustomerInfo = GetIntPropertyFromIniFile(b._AutoGetCustomerInfo, "AutoGetCustomerInfo", _terminalId);
                    b._TerminalReady = GetIntPropertyFromIniFile(b._TerminalReady, "TerminalReady", _terminalId);
                    b._UseDisplayTextID = GetIntPropertyFromIniFile(b._UseDisplayTextID, "UseDisplayTextID", _terminalId);
                    b._UseExtendedLocalMode = GetIntPropertyFromIniFile(b._UseExtendedLocalMode, "UseExtendedLocalMode", _terminalId);
                    b._SerialDriver = GetStringPropertyFromIniFile(b._SerialDriver, "SerialDriver", _terminalId);
                    b._MsgRouterOn = GetIntPropertyFromIniFile(b._MsgRouterOn, "MsgRouterOn", _terminalId);
                    b._MsgRouterPort = GetIntPropertyFromIniFile(b._MsgRouterPort, "MsgRouterPort", _terminalId);
                    b._MsgRouterIpAddress = GetStringPropertyFromIniFile(b._MsgRouterIpAddress, "MsgRouterIpAddress", _terminalId);
                    b._UseSplitDisplayText = GetIntPropertyFromIniFile(b._UseSplitDisplayText, "UseSplitDisplayText", _terminalId);
                    b._SocketListener = GetIntPropertyFromIniFile(b._SocketListener, "SocketListener", _terminalId);
                    b._SocketListenerPort = GetIntPropertyFromIniFile(b._SocketListenerPort, "SocketListenerPort", _terminalId);
                    b._SocketListenerAddress = GetStringPropertyFromIniFile(b._SocketListenerAddress, "SocketListenerAddress", _terminalId);
                    // The buffer size is normalized with its default in PopulateDefaultValues; see ValidateBufferSize.
                    b._BufferSize = GetIntPropertyFromIniFile(b._BufferSize, "BufferSize", _terminalId);
                    b._logAutoDeleteDays = GetIntPropertyFromIniFile(b._logAutoDeleteDays, "LogAutoDeleteDays", _terminalId);
                    b._AlwaysUseTotalAmountInExtendedLM = GetIntPropertyFromIniFile(b._AlwaysUseTotalAmountInExtendedLM, "AlwaysUseTotalAmountInExtendedLM", _terminalId);
                    b._ClientID = GetStringPropertyFromIniFile(b.ClientID, "ClientID", _terminalId);
                    b._MultiInstanceConfigFile = GetStringPropertyFromIniFile(b._MultiInstanceConfigFile, "MultiInstanceConfigFile", _terminalId);
                    b._UseMultiInstance = GetIntPropertyFromIniFile(b._UseMultiInstance, "UseMultiInstance", _terminalId);
                    b._BluetoothTunnel = GetIntPropertyFromIniFile(b._BluetoothTunnel, "BluetoothTunnel", _terminalId);
                    b._MobileInfra = GetIntPropertyFromIniFile(b._MobileInfra, "MobileInfra", _terminalId);
                    b._BeaconServiceUUID = GetStringPropertyFromIniFile(b._BeaconServiceUUID, "BeaconServiceUUID", _terminalId);
                    b._MerchantUrl = GetStringPropertyFromIniFile(b._MerchantUrl, "MerchantUrl", _terminalId);
                    b._PaymentUrl = GetStringPropertyFromIniFile(b._PaymentUrl, "PaymentUrl", _terminalId);
                    b._Token = GetStringPropertyFromIniFile(b._Token, "Token", _terminalId);
                    b._MerchantId = GetStringPropertyFromIniFile(b._MerchantId, "MerchantId", _terminalId);
                    b._CurrencyCode = GetStringPropertyFromIniFile(b._CurrencyCode, "CurrencyCode", _terminalId);
                    b._BLESerialPort = GetStringPropertyFromIniFile(b._BLESerialPort, "BLESerialPort", _terminalId);
                    b._LedEnabled = GetIntPropertyFromIniFile(b._LedEnabled, "LedEnabled", _terminalId);
                    b._UseMultiCurrency = GetIntPropertyFromIniFile(b._UseMultiCurrency, "UseMultiCurrency", _terminalId);
                    b._MultiCurrencyPath = GetStringPropertyFromIniFile(b._MultiCurrencyPath, "MultiCurrencyPath", _terminalId);
                    b._PreventLoyaltyFromPurchase = GetIntPropertyFromIniFile(b._PreventLoyaltyFromPurchase, "PreventLoyaltyFromPurchase", _terminalId);
                    b._PinByPass = GetIntPropertyFromIniFile(b._PinByPass, "PinByPass", _terminalId);
                    b._LinkControlTimeout = GetIntPropertyFromIniFile(b._LinkControlTimeout, "LinkControlTimeout", _terminalId);
                    b._DelegateCommunication = GetIntPropertyFromIniFile(b._DelegateCommunication, "DelegateCommunication", _terminalId);

                    // In multi-instance mode, a prefix changed by the ini file gets the client id
                    // appended. The ClientID and UseMultiInstance values read above are the ones
                    // used here.
                    if (!b._LogFilePrefix.Equals(tempLogFilePrefix) && b.UseMultiInstance == 1)
                    {
                        b._LogFilePrefix = tempLogFilePrefix + b.ClientID;
                    }
                    else if (b._LogFilePrefix.Equals("BaxiCore"))
                    {
                        b._LogFilePrefix = tempLogFilePrefix + b._LogFilePrefix;
                    }
                    else if (File.Exists(path))
                    {
                        b._LogFilePrefix = _terminalId;
                    }
                    else
                    {
                        b._LogFilePrefix = tempLogFilePrefix;
                    }

                    b.PathForBaxiIni = _pathForBaxiIni;

                    // Reset so that a later read for a known terminal does not pick the template
                    // again.
                    _readFromTemplate = false;
                }
            }

            PopulateDefaultValues(b);
            if(!string.IsNullOrEmpty(b.TerminalID))
            {
                Initialize(b);
            }
        }

        /// <summary>
        /// A multiple of 1024 is taken as bytes, and anything else as kilobytes. For example, 4096
        /// stays 4096 and 8 becomes 8192. Zero stays 0.
        /// </summary>
        private static int ValidateBufferSize(int bufferSize)
        {            
            if (bufferSize % 1024 == 0)
            {
               return bufferSize;
            }
            return bufferSize * 1024;
        }

        /// <summary>
        /// Lets DefaultValues supply or override each property after the ini pass.
        /// </summary>
        private static void PopulateDefaultValues(BaxiCtrl b)
        {
            b.LogFilePrefix = DefaultValues.Instance.GetStringDefaultValue("LogFilePrefix", b.LogFilePrefix);
            b._LogFilePath = DefaultValues.Instance.GetStringDefaultValue("LogFilePath", b._LogFilePath);
            b._HostIpAddress = DefaultValues.Instance.GetStringDefaultValue("HostIpAddress", b._HostIpAddress);
            b._VendorInfoExtended = DefaultValues.Instance.GetStringDefaultValue("VendorInfoExtended", b._VendorInfoExtended);
            b._BaudRate = DefaultValues.Instance.GetIntDefaultValue("BaudRate", b._BaudRate);
            b._HostPort = DefaultValues.Instance.GetIntDefaultValue("HostPort", b._HostPort);
            b._TraceLevel = DefaultValues.Instance.GetIntDefaultValue("TraceLevel", b._TraceLevel);
            b._ComPort = DefaultValues.Instance.GetIntDefaultValue("ComPort", b._ComPort);
            b._DeviceString = DefaultValues.Instance.GetStringDefaultValue("DeviceString", b._DeviceString);
            b._IndicateEotTransaction = DefaultValues.Instance.GetIntDefaultValue("IndicateEotTransaction", b._IndicateEotTransaction);
            b._CutterSupport = DefaultValues.Instance.GetIntDefaultValue("CutterSupport", b._CutterSupport);
            b._PrinterWidth = DefaultValues.Instance.GetIntDefaultValue("PrinterWidth", b._PrinterWidth);
            b._DisplayWidth = DefaultValues.Instance.GetIntDefaultValue("DisplayWidth", b._DisplayWidth);
            b._PowerCycleCheck = DefaultValues.Instance.GetIntDefaultValue("PowerCycleCheck", b._PowerCycleCheck);
            b._TidSupervision = DefaultValues.Instance.GetIntDefaultValue("TidSupervision", b._TidSupervision);
            b._AutoGetCustomerInfo = DefaultValues.Instance.GetIntDefaultValue("AutoGetCustomerInfo", b._AutoGetCustomerInfo);
            b._TerminalReady = DefaultValues.Instance.GetIntDefaultValue("TerminalReady", b._TerminalReady);
            b._UseDisplayTextID = DefaultValues.Instance.GetIntDefaultValue("UseDisplayTextID", b._UseDisplayTextID);
            b._UseExtendedLocalMode = DefaultValues.Instance.GetIntDefaultValue("UseExtendedLocalMode", b._UseExtendedLocalMode);
            b._SerialDriver = DefaultValues.Instance.GetStringDefaultValue("SerialDriver", b._SerialDriver);
            b._MsgRouterOn = DefaultValues.Instance.GetIntDefaultValue("MsgRouterOn", b._MsgRouterOn);
            b._MsgRouterPort = DefaultValues.Instance.GetIntDefaultValue("MsgRouterPort", b._MsgRouterPort);
            b._MsgRouterIpAddress = DefaultValues.Instance.GetStringDefaultValue("MsgRouterIpAddress", b._MsgRouterIpAddress);
            b._UseSplitDisplayText = DefaultValues.Instance.GetIntDefaultValue("UseSplitDisplayText", b._UseSplitDisplayText);
            b._SocketListener = DefaultValues.Instance.GetIntDefaultValue("SocketListener", b._SocketListener);
            b._SocketListenerPort = DefaultValues.Instance.GetIntDefaultValue("SocketListenerPort", b._SocketListenerPort);
            b._DelegateCommunication = DefaultValues.Instance.GetIntDefaultValue("DelegateCommunication", b._DelegateCommunication);
            b._BufferSize = ValidateBufferSize(DefaultValues.Instance.GetIntDefaultValue("BufferSize", b._BufferSize));
            b._logAutoDeleteDays = DefaultValues.Instance.GetIntDefaultValue("LogAutoDeleteDays", b._logAutoDeleteDays);
            b._AlwaysUseTotalAmountInExtendedLM = DefaultValues.Instance.GetIntDefaultValue("AlwaysUseTotalAmountInExtendedLM", b._AlwaysUseTotalAmountInExtendedLM);
            b._ClientID = DefaultValues.Instance.GetStringDefaultValue("ClientID", b._ClientID);
            b._MultiInstanceConfigFile = DefaultValues.Instance.GetStringDefaultValue("MultiInstanceConfigFile", b._MultiInstanceConfigFile);
            b._UseMultiInstance = DefaultValues.Instance.GetIntDefaultValue("UseMultiInstance", b._UseMultiInstance);
            b._BluetoothTunnel = DefaultValues.Instance.GetIntDefaultValue("BluetoothTunnel", b._BluetoothTunnel);
            b._UseMultiCurrency = DefaultValues.Instance.GetIntDefaultValue("UseMultiCurrency", b._UseMultiCurrency);
            b._MultiCurrencyPath = DefaultValues.Instance.GetStringDefaultValue("MultiCurrencyPath", b._MultiCurrencyPath);
            b._PreventLoyaltyFromPurchase = DefaultValues.Instance.GetIntDefaultValue("PreventLoyaltyFromPurchase", b._PreventLoyaltyFromPurchase);
            b._PinByPass = DefaultValues.Instance.GetIntDefaultValue("PinByPass", b._PinByPass);
            b._LinkControlTimeout = DefaultValues.Instance.GetIntDefaultValue("LinkControlTimeout", b._LinkControlTimeout);
            b._SplitAcquiring = DefaultValues.Instance.GetIntDefaultValue("SplitAcquiring", b._SplitAcquiring);

        }

        /// <summary>
        /// When a terminal id is given, the ini is always consulted, and a missing key yields ""
        /// even if a value was already set. Surrounding quotes are stripped, so "\"abc\"" becomes
        /// abc.
        /// </summary>
        private string GetStringPropertyFromIniFile(string currentPropertyValue, string iniFileKey, string terminalId)
        {
            string result = "";
            if (currentPropertyValue == "" || terminalId != "")
            {
                string tempValue = GetIniFileEntryValueStr(iniFileKey, terminalId);
                if (tempValue != "")
                {
                    result = tempValue.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' });
                }
            }
            else
            {
                result = currentPropertyValue;
            }

            return result;
        }

        /// <summary>
        /// -1 is the "unset" marker. A missing key, or a value that is not an int, also yields -1.
        /// </summary>
        private int GetIntPropertyFromIniFile(int currentPropertyValue, string iniFileKey, string terminalId)
        {
            int result = -1;
            if (currentPropertyValue == -1 || terminalId != "")
            {
                string tempValue = GetIniFileEntryValueStr(iniFileKey, terminalId);
                if (tempValue != "")
                {
                    try
                    {
                        result = int.Parse(tempValue);
                    }
                    catch (Exception)
                    { }
                }
            }
            else
            {
                result = currentPropertyValue;
            }

            return result;
        }

        private string GetIniFileEntryValueStr(string iniFileKey, string terminalId)
        {
            string result = "";
            // The cache is tagged with the terminal it was read for through its "TerminalID"
            // entry. A different terminal id triggers a reread.
            if (_iniFileKeyValues == null || _iniFileKeyValues.Count == 0 || !_iniFileKeyValues.ContainsKey("TerminalID") || _iniFileKeyValues["TerminalID"] != terminalId)
            {
                ReadBaxiIniFile(terminalId);
            }

            if (_iniFileKeyValues != null && _iniFileKeyValues.ContainsKey(iniFileKey))
            {
                result = _iniFileKeyValues[iniFileKey];
            }

            return result;
        }

        public void ReadBaxiIniFile(string terminalId)
        {
            // The shared baxi.ini next to the assembly is the fallback. A per-terminal or template
            // file replaces it only if it exists.
            _pathForBaxiIni = string.Format("{0}{1}baxi.ini", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _directoryDelimiter);
            string iniPath = string.Format("{0}{1}BaxiIniFiles{1}{2}_baxi.ini", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _directoryDelimiter, terminalId);
            if(_readFromTemplate)
            {
                iniPath = string.Format("{0}{1}BaxiIniFiles{1}baxiTemplate.ini", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _directoryDelimiter);
            }
            if (File.Exists(iniPath))
            {
                _pathForBaxiIni = iniPath;
            }

            try
            {
                using (StreamReader sr = new StreamReader(_pathForBaxiIni))
                {
                    this.WriteToLog(EnTraceLevel.LogDebug, BaxiLogFileNameSuffix.Bax, DateTime.Now.TimeOfDay.ToString(), "Reading properties from path: " + _pathForBaxiIni, Thread.CurrentThread.ManagedThreadId.ToString(), true);
                    // The cache is replaced only once the file opens. If it cannot be opened, the
                    // previous contents stay.
                    _iniFileKeyValues = new Dictionary<string, string>() { { "TerminalID", terminalId } };
                    while (sr.Peek() > -1)
                    {
                        string iniLine = sr.ReadLine();
                        if (iniLine != null && !iniLine.StartsWith("#"))
                        {
                            // Only lines with exactly one '=' are kept, so a value containing '='
                            // is dropped. Keys and values are not trimmed.
                            string[] current = iniLine.Split(new char[] { '=' });
                            if (current.Length == 2)
                            {
                                // A duplicate key makes Add throw. The exception is caught, and
                                // the cache keeps only the lines read so far.
                                _iniFileKeyValues.Add(current[0], current[1]);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }


        }

    }

    /* class for holding a message to
     * be logged. Instaces of this class
     * is put in a queue. */
    public class LogMessage : IDisposable
    {
        public EnTraceLevel TraceLevel { get; set; }
        public BaxiLogFileNameSuffix LogFileNameSuffix { get; set; }
        public string Message { get; set; }
        public string TimeStamp { get; set; }
        public bool AddHeader { get; set; }
        public string ThreadId { get; set; }
        public string TerminalId { get; set; }
        public LogMessage(EnTraceLevel traceLevel, BaxiLogFileNameSuffix suffix, string terminalId, string timeStamp, string threadNumber, string message, bool addHeader = false)
        {
            this.TraceLevel = traceLevel;
            this.LogFileNameSuffix = suffix;
            this.TerminalId = terminalId;
            this.TimeStamp = timeStamp;
            this.ThreadId = threadNumber;
            this.Message = message;
            this.AddHeader = addHeader;
        }

        /// <summary>
        /// Drops the string references so that a disposed message queued elsewhere no longer holds
        /// the text.
        /// </summary>
        public void Dispose()
        {           
            Message = null;
            TimeStamp = null;
            ThreadId = null;
            TerminalId = null;
        }
    }
}
