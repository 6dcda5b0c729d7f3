/*
 * Reads a terminal's settings from ini files into a BaxiCtrl, passes filtered log messages to the
 * shared FileWriter, formats byte buffers as masked hex dumps, and keeps a plain-text list of
 * client ids for multi-instance use. ReadPropertiesFromIniFile is the main path: each key goes
 * through GetIniFileEntryValueStr, which reloads a static key/value cache whenever the cached
 * terminal id differs. Defaults are then filled, and Initialize runs once a terminal id is set.
 * Initialize registers the BaxiCtrl with FileWriter and starts writing only after the log
 * directory exists. The ini cache and last ini path are static, so all instances in the process
 * share them, and Reset clears the cache for every one.
 */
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
    /// Per-terminal state such as trace level, log directory and terminal id lives in instance
    /// fields, while the ini cache is static, so two instances reading different terminals take
    /// turns replacing the same cache.
    /// </summary>
    public class FileAccessService
    {
        /// <summary>
        /// True after a successful Initialize; Initialize does nothing more while it is set, and
        /// only Reset clears it.
        /// </summary>
        private bool _bInitialized;
        /// <summary>
        /// Starts at LogAlways and is replaced by the BaxiCtrl's level on each Initialize call made
        /// while not yet initialized.
        /// </summary>
        private EnTraceLevel _traceLevel;
        private readonly string _directoryDelimiter;
        private string _logFilePath;
        private bool _delegateCommunication;
        private string _terminalId;
        /// <summary>
        /// Set when delegate communication is on and no terminal id is given, so ReadBaxiIniFile
        /// loads baxiTemplate.ini; cleared once the properties are copied.
        /// </summary>
        private bool _readFromTemplate;
        /// <summary>
        /// Path of the ini file last chosen by ReadBaxiIniFile, handed on to
        /// BaxiCtrl.PathForBaxiIni.
        /// </summary>
        private static string _pathForBaxiIni = "";
        /// <summary>
        /// Keys and raw values from the last ini file read, plus a "TerminalID" entry naming the
        /// terminal it was loaded for; GetIniFileEntryValueStr reloads when that entry does not
        /// match.
        /// </summary>
        private static Dictionary<string, string> _iniFileKeyValues;
        private static readonly object _clientIdFileLock = new object();
        public bool IsInitialized { get { return _bInitialized; } }


        public FileAccessService()
        {
            _bInitialized = false;
            // Used only by ReadBaxiIniFile to build paths; ReadPropertiesFromIniFile asks
            // Conversions for its delimiter itself.
            _directoryDelimiter = Conversions.IsRunningLinux() ? "/" : "\\";
            _traceLevel = EnTraceLevel.LogAlways;
        }

        public EnTraceLevel EnTraceLevel { get { return _traceLevel; } }

        /// <summary>
        /// Does work only while not initialized, so a later call returns true without reading the
        /// new BaxiCtrl. The BaxiCtrl is registered with FileWriter before the directory check, so
        /// a false result still leaves it registered, and a retry registers it again. With LogNever
        /// it succeeds without creating the directory or starting the writer.
        /// </summary>
        public bool Initialize(BaxiCtrl baxi)
        {
            if (!_bInitialized)
            {
                _traceLevel = (EnTraceLevel)baxi.TraceLevel;
                _logFilePath = baxi.LogFilePath;
                _terminalId = baxi.TerminalID;
                // Only the value 1 turns delegated communication on; the flag goes to FileWriter
                // with every message.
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

        /// <summary>
        /// A message passes only when logging is not LogNever and its level is at or below the
        /// configured one in enum order; _bInitialized is not checked. The "%terminalIdPH%"
        /// placeholder takes whatever terminal id is held at call time, which is empty after Reset.
        /// </summary>
        public void WriteToLog(EnTraceLevel traceLevel, BaxiLogFileNameSuffix suffix, string timeStamp, string message, string threadNumber, bool addHeader = false)
        {
            if (_traceLevel > EnTraceLevel.LogNever && traceLevel <= _traceLevel)
            {
                message = message.Replace("%terminalIdPH%", _terminalId);
                FileWriter.Instance.AddLogMessage(new LogMessage(traceLevel, suffix, _terminalId, timeStamp, threadNumber, message, addHeader), _delegateCommunication);
            } 
        }

        /// <summary>
        /// Masks a JSON "iflag" value first, then lays the bytes out 16 per row in 78-character
        /// rows: direction and colon, a four-digit hex offset at column 4, hex pairs from column 11
        /// and printable text from column 60. Each row is preceded by "\r\n", so the result starts
        /// with a line break.
        /// </summary>
        public static string HexDump(byte[] bytes, bool send)
        {
            if (bytes == null)
            {
                return "<null>";    // "empty" DD or stream
            }

            try {
                string asciiText = ASCIIEncoding.ASCII.GetString (bytes);
                // The 11 characters taken are the 9-character key prefix plus two more, so
                // "iflag":"1" becomes "iflag":"*"; Replace then changes every copy of that exact
                // text. Any exception here leaves the bytes as passed in.
                if (asciiText.Contains ("\"iflag\":\"")) {
                    // replace value with *
                    string findstr = asciiText.Substring (asciiText.IndexOf ("\"iflag\":\""), 11);
                    asciiText = asciiText.Replace (findstr, "\"iflag\":\"*\"");
                    bytes = Encoding.ASCII.GetBytes (asciiText);
                } else if (asciiText.Contains ("\"iflag\":")) {
                    // replace value with *
                    string findstr = asciiText.Substring (asciiText.IndexOf ("\"iflag\":"), 9);
                    asciiText = asciiText.Replace (findstr, "\"iflag\":*");
                    bytes = Encoding.ASCII.GetBytes (asciiText);
                }
                   
            }
            catch (Exception){
            }
    

            int bytesLength = bytes.Length;
            // Capacity is one 78-character row per started 16 bytes, so 20 bytes give 2 rows and
            // 156 characters; the "\r\n" separators grow it past that.
            StringBuilder output = new StringBuilder((bytesLength + 15) / 16 * 78);
            // One row buffer is reused for every row, so each column must be rewritten on each
            // pass.
            char[] line = new char[78];
            for (int i = 0; i < 78; i++)
            {
                line[i] = ' ';
            }

            // Byte index 2 is compared with the SEND_DATA command code, and the message must be
            // longer than 3 bytes.
            bool hideSensitiveData = false;
            // Hide content in Beep Request, Input Data Request and End application
            if (bytes.Length > 3 && bytes[2] == DFS13Message.Cmd.SEND_DATA)
                hideSensitiveData = true;

            for (int bufpos = 0; bufpos < bytesLength; bufpos += 16)
            {
                if (send)
                    line[0] = 'T';
                else
                    line[0] = 'R';

                line[1] = 'x';
                line[2] = ':';
                // Only the low 16 bits of the offset appear, since HexChar keeps one nibble each;
                // offset 0x1A0 prints as 01A0.
                line[4] = HexChar((bufpos >> 12));
                line[5] = HexChar((bufpos >> 8));
                line[6] = HexChar((bufpos >> 4));
                line[7] = HexChar(bufpos);
                int hexPos = 11;
                int asciiPos = 60;
                for (int i = 0; i < 16; i++)
                {
                    // Past the end of the data the slots are blanked, so the last short row does
                    // not show bytes left from the previous row.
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
                        // Bytes below 32 show as a middle dot; bytes 128 and up are cast straight
                        // to a char.
                        line[asciiPos] = (ch >= 32 ? (char)ch : '\u00b7');
                    }
                    // After the ninth byte (i is 8) an extra space is left, so hex pairs sit at
                    // 11, 14, up to 35, then 39 up to 57.
                    hexPos += i == 8 ? 4 : 3;
                    asciiPos++;
                }
                output.Append("\r\n");
                output.Append(line);
            }
            return output.ToString();
        }

        /// <summary>
        /// Keeps the low four bits and maps 0-9 to '0'-'9' and 10-15 to 'A'-'F'; 0x3C &gt;&gt; 4
        /// gives '3' and 0x3C gives 'C'.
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
        /// Moves the FileWriter registration from oldTerminalId to the new BaxiCtrl and makes later
        /// messages carry its id.
        /// </summary>
        public void UpdateBaxiInstance(BaxiCtrl newBaxi, string oldTerminalId)
        {
            FileWriter.Instance.UpdateBaxiInstance(newBaxi, oldTerminalId);
            _terminalId = newBaxi.TerminalID;
        }

        /// <summary>
        /// True when the directory already exists or was created; any exception while checking or
        /// creating gives false, which leaves Initialize uninitialized.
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
        /// Clearing the static cache makes every instance reload on its next key lookup. The
        /// FileWriter entry is removed under the current id before that id is emptied; trace level
        /// and log path stay until Initialize copies new ones.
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
        /// Returns -1 when the id is free, the file is missing or reading fails;
        /// MULTI_INSTANCE_CLIENTID_NOT_EXISTING for a null or empty id;
        /// MULTI_INSTANCE_CLIENTID_IN_USE at the first line equal to it.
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
                            // Whole-line match that ignores case but does not trim: a line "abc"
                            // blocks "ABC", "abc " blocks nothing, and RemoveClientIdFromFile
                            // deletes only exact-case lines.
                            if (line.ToUpper().Equals(clientId.ToUpper()))
                            {          
                                errorCode = MethodReject.MULTI_INSTANCE_CLIENTID_IN_USE;
                                return errorCode;
                            }
                        }
                    }
                }
                catch { }

            }
            else
            {
                errorCode = MethodReject.MULTI_INSTANCE_CLIENTID_NOT_EXISTING;
            }
            return errorCode;
        }

        /// <summary>
        /// Appends the id as a new line, creating the directory first. Nothing is written when
        /// configFile is empty or has no directory part, such as "ids.txt", for which
        /// GetDirectoryName returns an empty string. No duplicate check is made here.
        /// </summary>
        internal void WriteClientIdToFile(string clientId, string configFile)
        {
            try
            {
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
                // GetTempFileName creates an empty file at once, so it exists even when opening
                // configFile fails, which is why the catch deletes it.
                tempFile = System.IO.Path.GetTempFileName();
                using (var sr = new StreamReader(configFile))
                using (var sw = new StreamWriter(tempFile))
                {
                    string line;

                    // ReadLine strips the line ending, so each bare line is compared with
                    // clientId.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line != clientId)
                            sw.WriteLine(line);
                    }
                }

                // File.Move with two arguments does not overwrite an existing target, so the
                // original is deleted before the temp file takes its name.
                File.Delete(configFile);
                File.Move(tempFile, configFile);
            }
            catch
            {
                try { if (tempFile != null) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Unless the properties were set by hand, copies ini values into the BaxiCtrl, then fills
        /// defaults and initializes logging when a terminal id exists. The ini step runs when
        /// baxi.ini sits beside the assembly, when BaxiIniFiles holds the terminal's _baxi.ini, or
        /// in template mode. With a terminal id every key is re-read and overrides the current
        /// value, a missing key becoming "" or -1; without one, only empty or -1 values are filled.
        /// </summary>
        internal void ReadPropertiesFromIniFile(BaxiCtrl baxi)
        {
            _terminalId = baxi._TerminalID;
            if (!baxi._BaxiPropertiesManuallySet)
            {
                if (baxi.DelegateCommunication == 1 && string.IsNullOrEmpty(baxi.TerminalID))
                {
                    // Multi Instace mode is used and no tid
                    // baxiTemplate.ini file shall be used
                    _readFromTemplate = true;
                }
                // The same per-terminal path ReadBaxiIniFile tries, used here for the existence
                // test, the log line and the prefix choice.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Conversions.GetDirectoryDelimiter() + "BaxiIniFiles" + Conversions.GetDirectoryDelimiter() + _terminalId + "_baxi.ini";
                if ((!Conversions.IsRunningLinux() && File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\baxi.ini")) ||
                    (Conversions.IsRunningLinux() && File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/baxi.ini")) ||
                    (File.Exists(path) || _readFromTemplate))
                {
                    // Logged through this instance before Initialize has copied the BaxiCtrl's
                    // trace level, so the level held at this point decides whether it is written.
                    this.WriteToLog(EnTraceLevel.LogAlways, BaxiLogFileNameSuffix.Bax, DateTime.Now.TimeOfDay.ToString(), "Path :" + path, Thread.CurrentThread.ManagedThreadId.ToString(), false);
                    baxi._TerminalID = _terminalId;

                    // The prefix is kept apart from baxi._LogFilePrefix here because the choice below
                    // compares the ini value with the current one.
                    var tempLogFilePrefix = GetStringPropertyFromIniFile(baxi._LogFilePrefix, "LogFilePrefix", _terminalId);
                    baxi._LogFilePath = GetStringPropertyFromIniFile(baxi._LogFilePath, "LogFilePath", _terminalId);

                    baxi._HostIpAddress = GetStringPropertyFromIniFile(baxi._HostIpAddress, "HostIpAddress", _terminalId);
                    baxi._VendorInfoExtended = GetStringPropertyFromIniFile(baxi._VendorInfoExtended, "VendorInfoExtended", _terminalId);

                    baxi._BaudRate = GetIntPropertyFromIniFile(baxi._BaudRate, "BaudRate", _terminalId);
                    baxi._HostPort = GetIntPropertyFromIniFile(baxi._HostPort, "HostPort", _terminalId);
                    baxi._TraceLevel = GetIntPropertyFromIniFile(baxi._TraceLevel, "TraceLevel", _terminalId);
                    baxi._ComPort = GetIntPropertyFromIniFile(baxi._ComPort, "ComPort", _terminalId);
                    baxi._DeviceString = GetStringPropertyFromIniFile(baxi._DeviceString, "DeviceString", _terminalId);
                    baxi._IndicateEotTransaction = GetIntPropertyFromIniFile(baxi._IndicateEotTransaction, "IndicateEotTransaction", _terminalId);
                    baxi._CutterSupport = GetIntPropertyFromIniFile(baxi._CutterSupport, "CutterSupport", _terminalId);
                    baxi._PrinterWidth = GetIntPropertyFromIniFile(baxi._PrinterWidth, "PrinterWidth", _terminalId);
                    baxi._DisplayWidth = GetIntPropertyFromIniFile(baxi._DisplayWidth, "DisplayWidth", _terminalId);
                    baxi._PowerCycleCheck = GetIntPropertyFromIniFile(baxi._PowerCycleCheck, "PowerCycleCheck", _terminalId);
                    baxi._TidSupervision = GetIntPropertyFromIniFile(baxi._TidSupervision, "TidSupervision", _terminalId);
                    baxi._AutoGetCustomerInfo = GetIntPropertyFromIniFile(baxi._AutoGetCustomerInfo, "AutoGetCustomerInfo", _terminalId);
                    baxi._TerminalReady = GetIntPropertyFromIniFile(baxi._TerminalReady, "TerminalReady", _terminalId);
                    baxi._UseDisplayTextID = GetIntPropertyFromIniFile(baxi._UseDisplayTextID, "UseDisplayTextID", _terminalId);
                    baxi._UseExtendedLocalMode = GetIntPropertyFromIniFile(baxi._UseExtendedLocalMode, "UseExtendedLocalMode", _terminalId);
                    baxi._SerialDriver = GetStringPropertyFromIniFile(baxi._SerialDriver, "SerialDriver", _terminalId);
                    baxi._MsgRouterOn = GetIntPropertyFromIniFile(baxi._MsgRouterOn, "MsgRouterOn", _terminalId);
                    baxi._MsgRouterPort = GetIntPropertyFromIniFile(baxi._MsgRouterPort, "MsgRouterPort", _terminalId);
                    baxi._MsgRouterIpAddress = GetStringPropertyFromIniFile(baxi._MsgRouterIpAddress, "MsgRouterIpAddress", _terminalId);
                    baxi._UseSplitDisplayText = GetIntPropertyFromIniFile(baxi._UseSplitDisplayText, "UseSplitDisplayText", _terminalId);
                    baxi._SocketListener = GetIntPropertyFromIniFile(baxi._SocketListener, "SocketListener", _terminalId);
                    baxi._SocketListenerPort = GetIntPropertyFromIniFile(baxi._SocketListenerPort, "SocketListenerPort", _terminalId);
                    baxi._SocketListenerAddress = GetStringPropertyFromIniFile(baxi._SocketListenerAddress, "SocketListenerAddress", _terminalId);
                    // The buffer size is normalized with its default in PopulateDefaultValues; see ValidateBufferSize.
                    baxi._BufferSize = GetIntPropertyFromIniFile(baxi._BufferSize, "BufferSize", _terminalId);
                    baxi._logAutoDeleteDays = GetIntPropertyFromIniFile(baxi._logAutoDeleteDays, "LogAutoDeleteDays", _terminalId);
                    baxi._AlwaysUseTotalAmountInExtendedLM = GetIntPropertyFromIniFile(baxi._AlwaysUseTotalAmountInExtendedLM, "AlwaysUseTotalAmountInExtendedLM", _terminalId);
                    baxi._ClientID = GetStringPropertyFromIniFile(baxi.ClientID, "ClientID", _terminalId);
                    baxi._MultiInstanceConfigFile = GetStringPropertyFromIniFile(baxi._MultiInstanceConfigFile, "MultiInstanceConfigFile", _terminalId);
                    baxi._UseMultiInstance = GetIntPropertyFromIniFile(baxi._UseMultiInstance, "UseMultiInstance", _terminalId);
                    baxi._BluetoothTunnel = GetIntPropertyFromIniFile(baxi._BluetoothTunnel, "BluetoothTunnel", _terminalId);
                    baxi._MobileInfra = GetIntPropertyFromIniFile(baxi._MobileInfra, "MobileInfra", _terminalId);
                    baxi._BeaconServiceUUID = GetStringPropertyFromIniFile(baxi._BeaconServiceUUID, "BeaconServiceUUID", _terminalId);
                    baxi._MerchantUrl = GetStringPropertyFromIniFile(baxi._MerchantUrl, "MerchantUrl", _terminalId);
                    baxi._PaymentUrl = GetStringPropertyFromIniFile(baxi._PaymentUrl, "PaymentUrl", _terminalId);
                    baxi._Token = GetStringPropertyFromIniFile(baxi._Token, "Token", _terminalId);
                    baxi._MerchantId = GetStringPropertyFromIniFile(baxi._MerchantId, "MerchantId", _terminalId);
                    baxi._CurrencyCode = GetStringPropertyFromIniFile(baxi._CurrencyCode, "CurrencyCode", _terminalId);
                    baxi._BLESerialPort = GetStringPropertyFromIniFile(baxi._BLESerialPort, "BLESerialPort", _terminalId);
                    baxi._LedEnabled = GetIntPropertyFromIniFile(baxi._LedEnabled, "LedEnabled", _terminalId);
                    baxi._UseMultiCurrency = GetIntPropertyFromIniFile(baxi._UseMultiCurrency, "UseMultiCurrency", _terminalId);
                    baxi._MultiCurrencyPath = GetStringPropertyFromIniFile(baxi._MultiCurrencyPath, "MultiCurrencyPath", _terminalId);
                    baxi._PreventLoyaltyFromPurchase = GetIntPropertyFromIniFile(baxi._PreventLoyaltyFromPurchase, "PreventLoyaltyFromPurchase", _terminalId);
                    baxi._PinByPass = GetIntPropertyFromIniFile(baxi._PinByPass, "PinByPass", _terminalId);
                    baxi._LinkControlTimeout = GetIntPropertyFromIniFile(baxi._LinkControlTimeout, "LinkControlTimeout", _terminalId);
                    baxi._DelegateCommunication = GetIntPropertyFromIniFile(baxi._DelegateCommunication, "DelegateCommunication", _terminalId);

                    // Runs after ClientID and UseMultiInstance were read, so it uses the ini
                    // values. With ini prefix "Log", current "Pos", multi-instance on and client
                    // "C7" the prefix is "LogC7"; with multi-instance off a current "BaxiCore"
                    // gives "LogBaxiCore"; otherwise a per-terminal file makes it the terminal id,
                    // else the ini prefix is used as is.
                    if (!baxi._LogFilePrefix.Equals(tempLogFilePrefix) && baxi.UseMultiInstance == 1)
                    {
                        baxi._LogFilePrefix = tempLogFilePrefix + baxi.ClientID;
                    }
                    else if (baxi._LogFilePrefix.Equals("BaxiCore"))
                    {
                        baxi._LogFilePrefix = tempLogFilePrefix + baxi._LogFilePrefix;
                    }
                    else if (File.Exists(path))
                    {
                        baxi._LogFilePrefix = _terminalId;
                    }
                    else
                    {
                        baxi._LogFilePrefix = tempLogFilePrefix;
                    }

                    // The path recorded by the last ReadBaxiIniFile; when the cache already held
                    // this terminal no read happened here and the path comes from that earlier
                    // read.
                    baxi.PathForBaxiIni = _pathForBaxiIni;

                    // Cleared so a later read with a terminal id uses the per-terminal file
                    // instead of the template.
                    _readFromTemplate = false;
                }
            }

            // Runs on every call, including when properties were set by hand or no ini file was
            // found.
            PopulateDefaultValues(baxi);
            // Without a terminal id, as in template mode, logging is left uninitialized here.
            if(!string.IsNullOrEmpty(baxi.TerminalID))
            {
                Initialize(baxi);
            }
        }

        /// <summary>
        /// Multiples of 1024 are taken as bytes, other values as kilobytes: 4096 stays 4096, 4
        /// becomes 4096, 0 stays 0 and 1500 becomes 1536000.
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
        /// Each field is passed with its key and current value to DefaultValues, and the returned
        /// value is stored. SplitAcquiring is set only here, while fields such as
        /// SocketListenerAddress, Token, MerchantUrl and LedEnabled get no default step and keep
        /// what the ini read left.
        /// </summary>
        private static void PopulateDefaultValues(BaxiCtrl baxi)
        {
            baxi.LogFilePrefix = DefaultValues.Instance.GetStringDefaultValue("LogFilePrefix", baxi.LogFilePrefix);
            baxi._LogFilePath = DefaultValues.Instance.GetStringDefaultValue("LogFilePath", baxi._LogFilePath);
            baxi._HostIpAddress = DefaultValues.Instance.GetStringDefaultValue("HostIpAddress", baxi._HostIpAddress);
            baxi._VendorInfoExtended = DefaultValues.Instance.GetStringDefaultValue("VendorInfoExtended", baxi._VendorInfoExtended);
            baxi._BaudRate = DefaultValues.Instance.GetIntDefaultValue("BaudRate", baxi._BaudRate);
            baxi._HostPort = DefaultValues.Instance.GetIntDefaultValue("HostPort", baxi._HostPort);
            baxi._TraceLevel = DefaultValues.Instance.GetIntDefaultValue("TraceLevel", baxi._TraceLevel);
            baxi._ComPort = DefaultValues.Instance.GetIntDefaultValue("ComPort", baxi._ComPort);
            baxi._DeviceString = DefaultValues.Instance.GetStringDefaultValue("DeviceString", baxi._DeviceString);
            baxi._IndicateEotTransaction = DefaultValues.Instance.GetIntDefaultValue("IndicateEotTransaction", baxi._IndicateEotTransaction);
            baxi._CutterSupport = DefaultValues.Instance.GetIntDefaultValue("CutterSupport", baxi._CutterSupport);
            baxi._PrinterWidth = DefaultValues.Instance.GetIntDefaultValue("PrinterWidth", baxi._PrinterWidth);
            baxi._DisplayWidth = DefaultValues.Instance.GetIntDefaultValue("DisplayWidth", baxi._DisplayWidth);
            baxi._PowerCycleCheck = DefaultValues.Instance.GetIntDefaultValue("PowerCycleCheck", baxi._PowerCycleCheck);
            baxi._TidSupervision = DefaultValues.Instance.GetIntDefaultValue("TidSupervision", baxi._TidSupervision);
            baxi._AutoGetCustomerInfo = DefaultValues.Instance.GetIntDefaultValue("AutoGetCustomerInfo", baxi._AutoGetCustomerInfo);
            baxi._TerminalReady = DefaultValues.Instance.GetIntDefaultValue("TerminalReady", baxi._TerminalReady);
            baxi._UseDisplayTextID = DefaultValues.Instance.GetIntDefaultValue("UseDisplayTextID", baxi._UseDisplayTextID);
            baxi._UseExtendedLocalMode = DefaultValues.Instance.GetIntDefaultValue("UseExtendedLocalMode", baxi._UseExtendedLocalMode);
            baxi._SerialDriver = DefaultValues.Instance.GetStringDefaultValue("SerialDriver", baxi._SerialDriver);
            baxi._MsgRouterOn = DefaultValues.Instance.GetIntDefaultValue("MsgRouterOn", baxi._MsgRouterOn);
            baxi._MsgRouterPort = DefaultValues.Instance.GetIntDefaultValue("MsgRouterPort", baxi._MsgRouterPort);
            baxi._MsgRouterIpAddress = DefaultValues.Instance.GetStringDefaultValue("MsgRouterIpAddress", baxi._MsgRouterIpAddress);
            baxi._UseSplitDisplayText = DefaultValues.Instance.GetIntDefaultValue("UseSplitDisplayText", baxi._UseSplitDisplayText);
            baxi._SocketListener = DefaultValues.Instance.GetIntDefaultValue("SocketListener", baxi._SocketListener);
            baxi._SocketListenerPort = DefaultValues.Instance.GetIntDefaultValue("SocketListenerPort", baxi._SocketListenerPort);
            baxi._DelegateCommunication = DefaultValues.Instance.GetIntDefaultValue("DelegateCommunication", baxi._DelegateCommunication);
            baxi._BufferSize = ValidateBufferSize(DefaultValues.Instance.GetIntDefaultValue("BufferSize", baxi._BufferSize));
            baxi._logAutoDeleteDays = DefaultValues.Instance.GetIntDefaultValue("LogAutoDeleteDays", baxi._logAutoDeleteDays);
            baxi._AlwaysUseTotalAmountInExtendedLM = DefaultValues.Instance.GetIntDefaultValue("AlwaysUseTotalAmountInExtendedLM", baxi._AlwaysUseTotalAmountInExtendedLM);
            baxi._ClientID = DefaultValues.Instance.GetStringDefaultValue("ClientID", baxi._ClientID);
            baxi._MultiInstanceConfigFile = DefaultValues.Instance.GetStringDefaultValue("MultiInstanceConfigFile", baxi._MultiInstanceConfigFile);
            baxi._UseMultiInstance = DefaultValues.Instance.GetIntDefaultValue("UseMultiInstance", baxi._UseMultiInstance);
            baxi._BluetoothTunnel = DefaultValues.Instance.GetIntDefaultValue("BluetoothTunnel", baxi._BluetoothTunnel);
            baxi._UseMultiCurrency = DefaultValues.Instance.GetIntDefaultValue("UseMultiCurrency", baxi._UseMultiCurrency);
            baxi._MultiCurrencyPath = DefaultValues.Instance.GetStringDefaultValue("MultiCurrencyPath", baxi._MultiCurrencyPath);
            baxi._PreventLoyaltyFromPurchase = DefaultValues.Instance.GetIntDefaultValue("PreventLoyaltyFromPurchase", baxi._PreventLoyaltyFromPurchase);
            baxi._PinByPass = DefaultValues.Instance.GetIntDefaultValue("PinByPass", baxi._PinByPass);
            baxi._LinkControlTimeout = DefaultValues.Instance.GetIntDefaultValue("LinkControlTimeout", baxi._LinkControlTimeout);
            baxi._SplitAcquiring = DefaultValues.Instance.GetIntDefaultValue("SplitAcquiring", baxi._SplitAcquiring);

        }

        /// <summary>
        /// Reads the key when the current value is empty or a terminal id is given, otherwise keeps
        /// the current value. Leading and trailing double quotes are trimmed, so "\"COM3\"" gives
        /// COM3, and a missing or empty entry yields "" even if a value was set.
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
        /// Same rule with -1 as the unset marker. A missing, empty or unparsable entry such as
        /// "12a" gives -1, dropping any current value; int.Parse accepts surrounding spaces and a
        /// sign, so " 5" gives 5.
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

        /// <summary>
        /// Reloads when the cache is missing, empty, lacks the "TerminalID" marker or belongs to
        /// another terminal. A key with an empty value cannot be told apart from a missing one.
        /// </summary>
        private string GetIniFileEntryValueStr(string iniFileKey, string terminalId)
        {
            string result = "";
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

        /// <summary>
        /// Falls back to baxi.ini beside the assembly. The per-terminal BaxiIniFiles file, or in
        /// template mode baxiTemplate.ini, is used instead when that file exists; for id "T1" on
        /// Windows the candidate is "&lt;dir&gt;\BaxiIniFiles\T1_baxi.ini". Any open or read error
        /// is swallowed.
        /// </summary>
        public void ReadBaxiIniFile(string terminalId)
        {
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
                    // Built only after the file opened, so a failed open keeps the previous cache.
                    // The "TerminalID" marker is added first, so a TerminalID line in the file
                    // collides with it.
                    _iniFileKeyValues = new Dictionary<string, string>() { { "TerminalID", terminalId } };
                    while (sr.Peek() > -1)
                    {
                        string iniLine = sr.ReadLine();
                        // Lines starting with '#' are comments. Keys and values are not trimmed,
                        // so "Key = 5" stores "Key " and a lookup of "Key" misses.
                        if (iniLine != null && !iniLine.StartsWith("#"))
                        {
                            string[] keyAndValue = iniLine.Split(new char[] { '=' });
                            // Lines with no '=' or more than one, such as "a=b=c", are dropped.
                            if (keyAndValue.Length == 2)
                            {
                                // A repeated key makes Add throw; the catch absorbs it, so reading
                                // stops there and later lines are not read.
                                _iniFileKeyValues.Add(keyAndValue[0], keyAndValue[1]);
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
        /// <summary>
        /// terminalId comes before timeStamp here, unlike the parameter order of WriteToLog.
        /// </summary>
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
        /// Only drops the string references; TraceLevel, LogFileNameSuffix and AddHeader keep their
        /// values.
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
