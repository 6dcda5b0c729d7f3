/*
 * Routes log messages from any thread to daily log files through one background writer task.
 * Callers enqueue LogMessage items with AddLogMessage. StartWriting launches WriteToFile, which
 * dequeues each message and looks up the BaxiCtrl registered for its terminal id in
 * _baxiInstances. It appends the formatted line to a file named from that control's path and
 * prefix, or from DefaultValues when no control matches. AddOrUpdateBaxiInstance,
 * UpdateBaxiInstance and RemoveBaxiInstance fill and change that registry. Creating a new file
 * writes a configuration header into it and deletes .log files older than the control's
 * LogAutoDeleteDays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FENSAREX.BAXI
{
    using System.Threading.Tasks;

    /// <summary>
    /// Singleton reached through Instance. The private constructor keeps code outside the class
    /// from creating a second writer with its own queue and registry.
    /// </summary>
    public sealed class FileWriter
    {
        /// <summary>
        /// Created on the first read of Instance, under Padlock, and never reset.
        /// </summary>
        private static FileWriter _instance;
        /// <summary>
        /// Guards only the creation of _instance in the Instance getter.
        /// </summary>
        private static readonly object Padlock = new Object();
        /// <summary>
        /// Shared by StartWriting, for the _isWriting check, and by WriteToFile, for each
        /// check-create-append step on a log file.
        /// </summary>
        private readonly object _lockThis = new object();
        /// <summary>
        /// Created lazily by StartWriting or AddLogMessage, whichever runs first. Both set it with
        /// Interlocked.CompareExchange, so a queue once set is never replaced.
        /// </summary>
        private ConcurrentQueue<LogMessage> _messageQueue;
        /// <summary>
        /// Separator that WriteToFile puts between LogFilePath and the file name. It is chosen
        /// once, when the singleton is constructed, from the Linux check.
        /// </summary>
        private readonly string _directoryDelimiter = (Conversions.IsRunningLinux()) ? "/" : "\\";
        /// <summary>
        /// Set by StartWriting, under _lockThis, when it starts the writer task, and by WriteToFile
        /// while its loop runs. StartWriting reads it to avoid starting a second writer task.
        /// </summary>
        private bool _isWriting;

        private FileWriter()
        {
        }

        /// <summary>
        /// Registers baxi under the key (terminalId, empty string), or puts it into the first
        /// existing key whose first id equals terminalId, keeping that key's second id. Any
        /// exception is swallowed, so a failed call leaves the registry as it was and the
        /// terminal's messages are resolved without this control.
        /// </summary>
        public void AddOrUpdateBaxiInstance(string terminalId, BaxiCtrl baxi)
        {
            try
            {
                if (_baxiInstances == null)
                {
                    // CompareExchange installs the new dictionary only if the field is still null,
                    // so concurrent first calls end up sharing one dictionary.
                    Interlocked.CompareExchange(ref _baxiInstances, new ConcurrentDictionary<Tuple<string, string>, BaxiCtrl>(), null);
                }
                //FIRST time instance
                if (!_baxiInstances.Keys.Any(x => x.Item1 == terminalId))
                {
                    // TryAdd returns false without throwing if another thread added the same key
                    // in between.
                    _baxiInstances.TryAdd(new Tuple<string, string>(terminalId, string.Empty), baxi);
                }
                else//SECOND time instance - update after multi-instance data arrives
                {
                    // Only the first match is updated, and the key keeps any second id that
                    // UpdateBaxiInstance set, so lookups by either id still find the new control.
                    var key = _baxiInstances.Keys.First(x => x.Item1 == terminalId);
                    _baxiInstances[key] = baxi;
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Removes every entry whose first or second id equals terminalId, trying first-id matches
        /// before second-id matches, and loops until none is left. Example: after
        /// UpdateBaxiInstance links "A" to "B", the key is ("A","B"). Remove("B") finds no first-id
        /// match, falls back to the second id and removes that key. Does nothing while the
        /// dictionary is null, and exceptions are swallowed.
        /// </summary>
        public void RemoveBaxiInstance(string terminalId)
        {
            try
            {
                while (_baxiInstances != null && _baxiInstances.Keys.Any(x => x.Item1 == terminalId || x.Item2 == terminalId))
                {
                    BaxiCtrl unused;
                    var key = _baxiInstances.Keys.FirstOrDefault(x => x.Item1 == terminalId);
                    if (key != null)
                    {
                        _baxiInstances.TryRemove(key, out unused);
                    }
                    else
                    {
                        key = _baxiInstances.Keys.FirstOrDefault(x => x.Item2 == terminalId);
                        if (key != null)
                        {
                            _baxiInstances.TryRemove(key, out unused);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Links a terminal's old id to the id newBaxi reports by storing newBaxi under
        /// (oldTerminalId, newBaxi.TerminalID). Example: the placeholder ("T1","") from
        /// AddOrUpdateBaxiInstance becomes ("T1","T2") when newBaxi.TerminalID is "T2". The new key
        /// is added first and the placeholder is removed only if that add succeeds. If the same
        /// pair is already stored, TryAdd fails and the stored control is left as it was.
        /// </summary>
        public void UpdateBaxiInstance(BaxiCtrl newBaxi, string oldTerminalId)
        {
            try
            {
                if (_baxiInstances == null)
                {
                    Interlocked.CompareExchange(ref _baxiInstances, new ConcurrentDictionary<Tuple<string, string>, BaxiCtrl>(), null);
                }
                if (_baxiInstances.Keys.Any(x => x.Item1 == oldTerminalId))
                {
                    if (_baxiInstances.TryAdd(new Tuple<string, string>(oldTerminalId, newBaxi.TerminalID), newBaxi))
                    {
                        BaxiCtrl unused;
                        // Picks the placeholder key, whose second id is still empty, for the same
                        // old id.
                        var key = _baxiInstances.Keys.First(x => x.Item1 == oldTerminalId && x.Item2 == string.Empty);
                        _baxiInstances.TryRemove(key, out unused);
                    }
                }
                else
                {
                    // With no entry for oldTerminalId yet, the linked key is added directly and
                    // there is no placeholder to remove.
                    _baxiInstances.TryAdd(new Tuple<string, string>(oldTerminalId, newBaxi.TerminalID), newBaxi);
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Builds prefix + suffix name + "_" + year + "_" + month + "_" + day + ".log" from local
        /// time, so each suffix starts a new file every day. The year is unpadded, and month and
        /// day are padded to two digits: month 3 becomes 03. Example: prefix "baxi" with suffix
        /// Appl gives baxiAppl_YYYY_MM_DD.log.
        /// </summary>
        private string GetBaxiLogFileName(string logFilePrefix, BaxiLogFileNameSuffix suffix)
        {
            var time = DateTime.Now;
            return logFilePrefix + suffix.ToString() + "_" + time.Year.ToString() + "_" + time.Month.ToString("D2") + "_" + time.Day.ToString("D2") + ".log";
        }
        /// <summary>
        /// Header messages are written as their text alone, because GetHeader has already formatted
        /// each line. Other messages become "threadId - timestamp - terminalId  :  message". Format
        /// index 4 puts TerminalId before the message even though it is the last argument.
        /// </summary>
        private string GetLogFileLine(LogMessage msg)
        {
            if (msg.AddHeader)
                return string.Format("{0}{1}", msg.Message, Environment.NewLine);
            return String.Format("{0} - {1} - {4}  :  {2}{3}", msg.ThreadId, msg.TimeStamp, msg.Message, Environment.NewLine, msg.TerminalId);

        }
        /// <summary>
        /// Creates fileName if it is missing and writes the headers into it. Without a control the
        /// new file is left empty. Old logs are pruned only when this call created the file, so
        /// pruning runs about once per suffix per day. Errors are printed to the console, and the
        /// caller still goes on to append its line.
        /// </summary>
        private void CheckAndCreateLogFiles(BaxiCtrl baxi, string fileName, BaxiLogFileNameSuffix suffix)
        {
            var timeStamp = DateTime.Now.TimeOfDay.ToString();
            var threadId = Thread.CurrentThread.ManagedThreadId.ToString();
            bool created = false;
            try
            {

                if (!File.Exists(fileName))
                {
                    // Opening in append mode creates the file. WriteToFile calls this method under
                    // _lockThis, so the File.Exists check and the creation run as one step.
                    using (StreamWriter sw = new StreamWriter(fileName, true))
                    {
                        if (baxi != null)
                        {
                            // Wrapped as a header message (last argument true) so GetLogFileLine
                            // writes the configuration text unchanged.
                            LogMessage logMessage = new LogMessage(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, baxi.TerminalID, timeStamp, threadId, GetHeader(baxi, threadId), true);
                            sw.Write(GetLogFileLine(logMessage));

                            if (suffix == BaxiLogFileNameSuffix.Appl)
                            {
                                // On Linux the system-information text is empty, so this writes a
                                // blank line.
                                var headerSys = new LogMessage(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, baxi.TerminalID, timeStamp, threadId, !Conversions.IsRunningLinux() ? SystemInfo.GetSystemInformation(threadId) : "", true);
                                sw.Write(GetLogFileLine(headerSys));
                            }
                        }
                        sw.Flush();
                        sw.Close();
                        created = true;
                    }
                }

                if (created)
                    DeleteObsoleteLogs(baxi);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// Deletes every *.log file in the control's LogFilePath whose last write is older than
        /// LogAutoDeleteDays days before now. Zero or a negative value turns pruning off. Example:
        /// with 7, files last written more than seven days ago are removed, while the file just
        /// created is kept. The pattern matches files of any prefix in that directory. One failing
        /// delete ends the loop and leaves the remaining files untouched.
        /// </summary>
        private void DeleteObsoleteLogs(BaxiCtrl baxi)
        {
            if (baxi == null)
                return;

            DirectoryInfo logFilesDirectoryInfo = new DirectoryInfo(baxi.LogFilePath);
            try
            {

                if (baxi.LogAutoDeleteDays > 0 && logFilesDirectoryInfo.Exists)
                {
                    FileInfo[] fileInfos = logFilesDirectoryInfo.GetFiles("*.log");

                    var oldestAllowedDate = DateTime.Now.AddDays(-baxi.LogAutoDeleteDays);

                    foreach (FileInfo fi in fileInfos)
                    {
                        if (fi.LastWriteTime < oldestAllowedDate)
                        {
                            fi.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Dumps the control's settings as one line per setting, grouped under dashed section
        /// titles. Each line goes through the two-argument GetLogFileLine, so it carries the thread
        /// id and the time at which it was built.
        /// </summary>
        private string GetHeader(BaxiCtrl baxi, string threadId)
        {
            var sb = new StringBuilder();
            sb.Append(GetLogFileLine(baxi.Version, threadId));
            sb.Append(GetLogFileLine(string.Format("PATH: {0}", baxi.PathForBaxiIni), threadId));

            sb.Append(GetLogFileLine("BAXI------------------------------------------------", threadId));
            sb.Append(GetLogFileLine(string.Format("LogFilePath             = {0}", baxi.LogFilePath), threadId));
            sb.Append(GetLogFileLine(string.Format("LogFilePrefix           = {0}", baxi.LogFilePrefix), threadId));
            sb.Append(GetLogFileLine(string.Format("LogAutoDeleteDays       = {0}", baxi.LogAutoDeleteDays), threadId));
            sb.Append(GetLogFileLine(string.Format("TraceLevel              = {0}", baxi.TraceLevel), threadId));

            sb.Append(GetLogFileLine(string.Format("DeviceString            = {0}", baxi.DeviceString), threadId));

            sb.Append(GetLogFileLine("TERMINAL--------------------------------------------", threadId));
            sb.Append(GetLogFileLine(string.Format("BaudRate                = {0}", baxi.BaudRate), threadId));
            sb.Append(GetLogFileLine(string.Format("ComPort                 = {0}", baxi.ComPort), threadId));
            sb.Append(GetLogFileLine(string.Format("PowerCycleCheck         = {0}", baxi.PowerCycleCheck), threadId));
            sb.Append(GetLogFileLine(string.Format("TidSupervision          = {0}", baxi.TidSupervision), threadId));

            sb.Append(GetLogFileLine("HOST------------------------------------------------", threadId));
            sb.Append(GetLogFileLine(string.Format("HostPort                = {0}", baxi.HostPort), threadId));
            sb.Append(GetLogFileLine(string.Format("HostIpAddress           = {0}", baxi.HostIpAddress), threadId));

            sb.Append(GetLogFileLine("DEVICEATTRIBUTES------------------------------------", threadId));
            sb.Append(GetLogFileLine(string.Format("VendorInfoExtended      = {0}", baxi.VendorInfoExtended), threadId));
            sb.Append(GetLogFileLine(string.Format("CutterSupport           = {0}", baxi.CutterSupport), threadId));
            sb.Append(GetLogFileLine(string.Format("PrinterWidth            = {0}", baxi.PrinterWidth), threadId));
            sb.Append(GetLogFileLine(string.Format("DisplayWidth            = {0}", baxi.DisplayWidth), threadId));
            sb.Append(GetLogFileLine(string.Format("IndicateEotTrans        = {0}", baxi.IndicateEotTransaction), threadId));
            sb.Append(GetLogFileLine(string.Format("AutoGetCustomerInfo     = {0}", baxi.AutoGetCustomerInfo), threadId));
            sb.Append(GetLogFileLine(string.Format("TerminalReady           = {0}", baxi.TerminalReady), threadId));
            sb.Append(GetLogFileLine(string.Format("UseDisplayTextID        = {0}", baxi.UseDisplayTextID), threadId));
            sb.Append(GetLogFileLine(string.Format("UseExtendedLocalMode    = {0}", baxi.UseExtendedLocalMode), threadId));
            sb.Append(GetLogFileLine(string.Format("UseSplitDisplayText     = {0}", baxi.UseSplitDisplayText), threadId));
            sb.Append(GetLogFileLine(string.Format("BufferSize              = {0}", baxi.BufferSize), threadId));
            sb.Append(GetLogFileLine(string.Format("AlwaysUseTotalAmountInExtendedLM = {0}", baxi.AlwaysUseTotalAmountInExtendedLM), threadId));

            sb.Append(GetLogFileLine("TCPIPSERVER-----------------------------------------", threadId));
            sb.Append(GetLogFileLine(string.Format("SocketListener          = {0}", baxi.SocketListener), threadId));
            sb.Append(GetLogFileLine(string.Format("SocketListenerPort      = {0}", baxi.SocketListenerPort), threadId));
            sb.Append(GetLogFileLine(string.Format("SocketListenerAddress   = {0}", baxi.SocketListenerAddress), threadId));
            sb.Append(GetLogFileLine(string.Format("BluetoothTunnel         = {0}", baxi.BluetoothTunnel), threadId));
            sb.Append(GetLogFileLine(string.Format("LinkControlTimeout      = {0}", baxi._LinkControlTimeout), threadId));
            sb.Append(GetLogFileLine(string.Format("PinByPass               = {0}", baxi.PinByPass), threadId));
            sb.Append(GetLogFileLine("OTHER-----------------------------------------", threadId));
            sb.Append(GetLogFileLine(string.Format("AutoGetCustomerInfo     = {0}", baxi.AutoGetCustomerInfo), threadId));
            sb.Append(GetLogFileLine(string.Format("BeaconServiceUUID       = {0}", baxi.BeaconServiceUUID), threadId));
            sb.Append(GetLogFileLine(string.Format("BLESerialPort           = {0}", baxi.BLESerialPort), threadId));
            sb.Append(GetLogFileLine(string.Format("ClientID                = {0}", baxi.ClientID), threadId));
            sb.Append(GetLogFileLine(string.Format("CurrencyCode            = {0}", baxi.CurrencyCode), threadId));
            sb.Append(GetLogFileLine(string.Format("LedEnabled              = {0}", baxi.LedEnabled), threadId));
            sb.Append(GetLogFileLine(string.Format("MerchantId              = {0}", baxi.MerchantId), threadId));
            sb.Append(GetLogFileLine(string.Format("MerchantUrl             = {0}", baxi.MerchantUrl), threadId));
            sb.Append(GetLogFileLine(string.Format("MethodRejectCode        = {0}", baxi.MethodRejectCode), threadId));
            sb.Append(GetLogFileLine(string.Format("MethodRejectInfo        = {0}", baxi.MethodRejectInfo), threadId));
            sb.Append(GetLogFileLine(string.Format("MobileInfra             = {0}", baxi.MobileInfra), threadId));
            sb.Append(GetLogFileLine(string.Format("MsgRouterIpAddress      = {0}", baxi.MsgRouterIpAddress), threadId));
            sb.Append(GetLogFileLine(string.Format("MsgRouterOn             = {0}", baxi.MsgRouterOn), threadId));
            sb.Append(GetLogFileLine(string.Format("MsgRouterPort           = {0}", baxi.MsgRouterPort), threadId));
            sb.Append(GetLogFileLine(string.Format("MultiCurrencyPath       = {0}", baxi.MultiCurrencyPath), threadId));
            sb.Append(GetLogFileLine(string.Format("MultiInstanceConfigFile = {0}", baxi.MultiInstanceConfigFile), threadId));
            sb.Append(GetLogFileLine(string.Format("PaymentUrl              = {0}", baxi.PaymentUrl), threadId));
            sb.Append(GetLogFileLine(string.Format("PowerCycleCheck         = {0}", baxi.PowerCycleCheck), threadId));
            sb.Append(GetLogFileLine(string.Format("PreventLoyaltyFromPurchase = {0}", baxi.PreventLoyaltyFromPurchase), threadId));
            sb.Append(GetLogFileLine(string.Format("SerialDriver            = {0}", baxi.SerialDriver), threadId));
            sb.Append(GetLogFileLine(string.Format("TerminalDeviceData_TLD  = {0}", baxi.TerminalDeviceData_TLD), threadId));
            sb.Append(GetLogFileLine(string.Format("TerminalID              = {0}", baxi.TerminalID), threadId));
            sb.Append(GetLogFileLine(string.Format("TerminalSwVersion       = {0}", baxi.TerminalSwVersion), threadId));
            sb.Append(GetLogFileLine(string.Format("TermType                = {0}", baxi.TermType), threadId));
            // The Token is a secret, so the file only shows whether one is set.
            sb.Append(GetLogFileLine(string.Format("Token                   = {0}", string.IsNullOrEmpty(baxi.Token) ? "" : "*****"), threadId));
            sb.Append(GetLogFileLine(string.Format("UseMultiCurrency        = {0}", baxi.UseMultiCurrency), threadId));
            sb.Append(GetLogFileLine(string.Format("UseMultiInstance        = {0}", baxi.UseMultiInstance), threadId));
            return sb.ToString();
        }
        /// <summary>
        /// Formats a header line as "threadId - time  :  data", using the current time rather than
        /// a message timestamp.
        /// </summary>
        private string GetLogFileLine(string data, string threadId)
        {
            return string.Format("{0} - {1}  :  {2}{3}", threadId, DateTime.Now.TimeOfDay.ToString(), data, Environment.NewLine);
        }
        /// <summary>
        /// Lazy singleton. The lock makes the null check and the creation one step, so every thread
        /// gets the same object. Every read takes the lock.
        /// </summary>
        public static FileWriter Instance
        {
            get
            {
                lock (Padlock)
                {
                    return _instance ?? (_instance = new FileWriter());
                }
            }
        }
        /// <summary>
        /// The check on _isWriting and its setting happen under one lock, so two calls close
        /// together start only one writer.
        /// </summary>
        public void StartWriting()
        {
            if (_messageQueue == null)
            {
                // Created here as well so that WriteToFile never finds a null queue, even before
                // any message has been added.
                Interlocked.CompareExchange(ref _messageQueue, new ConcurrentQueue<LogMessage>(), null);
            }

            lock (_lockThis)
            {
                if (_isWriting)
                    return;
                _isWriting = true;
            }
            // The task runs until the queue and the registry are both empty, then clears
            // _isWriting, which lets a later StartWriting start a new writer.
            Task.Factory.StartNew(() =>
            {
                WriteToFile();
            });

        }
        /// <summary>
        /// Only enqueues the message and does not start the writer. A message without a terminal id
        /// is dropped when delegateCommunication is true. Example: empty TerminalId with
        /// delegateCommunication false is kept, and any message with a TerminalId is kept either
        /// way.
        /// </summary>
        public void AddLogMessage(LogMessage msg, bool delegateCommunication = false)
        {
            if (_messageQueue == null)
            {
                Interlocked.CompareExchange(ref _messageQueue, new ConcurrentQueue<LogMessage>(), null);
            }

            if (!(string.IsNullOrEmpty(msg.TerminalId)) || (string.IsNullOrEmpty(msg.TerminalId) && delegateCommunication == false))
            {
                _messageQueue.Enqueue(msg);
            }
        }
        /// <summary>
        /// Takes one message at a time, resolves its control and file, and appends it under
        /// _lockThis. When the queue is empty but controls are registered, it sleeps 500 ms and
        /// polls again. So the task lives as long as any control is registered, and it ends only
        /// when the queue is empty and the registry is empty or null. A message whose write throws
        /// is dropped.
        /// </summary>
        private void WriteToFile()
        {
            _isWriting = true;
            while (_messageQueue.Count > 0 || (_baxiInstances != null && _baxiInstances.Count > 0))
            {
                if (_messageQueue.Count > 0)
                {
                    LogMessage msg;
                    // A failed TryDequeue does nothing, and the loop simply goes round again.
                    if (_messageQueue.TryDequeue(out msg))
                    {
                        Tuple<string, string> baxiKey = null;
                        if (_baxiInstances != null && _baxiInstances.Keys.Any(x => x.Item1 == msg.TerminalId || x.Item2 == msg.TerminalId))
                        {
                            // A match on the first id wins over a match on the second. A terminal
                            // removed since the Any check above finds no key.
                            baxiKey = _baxiInstances.Keys.FirstOrDefault(x => x.Item1 == msg.TerminalId) ??
                                      _baxiInstances.Keys.FirstOrDefault(x => x.Item2 == msg.TerminalId);
                        }
                        BaxiCtrl baxi = null;
                        if (baxiKey != null)
                        {
                            _baxiInstances.TryGetValue(baxiKey, out baxi);
                        }

                        // The path is the directory, the separator and the daily name, taken from
                        // the matched control or from DefaultValues when no control matches.
                        // Example: path "logs", prefix "baxi" and suffix Appl on Linux give
                        // logs/baxiAppl_YYYY_MM_DD.log.
                        var fileName = baxi == null ? string.Format("{0}{1}{2}", DefaultValues.Instance.GetStringDefaultValue("LogFilePath"), _directoryDelimiter,
                            GetBaxiLogFileName(DefaultValues.Instance.GetStringDefaultValue("LogFilePrefix"), msg.LogFileNameSuffix))
                            : string.Format("{0}{1}{2}", baxi.LogFilePath, _directoryDelimiter, GetBaxiLogFileName(baxi.LogFilePrefix, msg.LogFileNameSuffix));
                        try
                        {


                            lock (_lockThis)
                            {
                                // Runs before the append so a new day's file starts with its
                                // header before the message line goes in.
                                CheckAndCreateLogFiles(baxi, fileName, msg.LogFileNameSuffix);
                                // The file is opened and closed for each message, so no handle is
                                // held between writes.
                                using (StreamWriter sw = new StreamWriter(fileName, true))
                                {
                                    // Write a line of text to the file
                                    sw.Write(GetLogFileLine(msg));

                                    sw.Flush();
                                    // Close the writer and underlying file.
                                    sw.Close();
                                }
                            }
                        }
                        catch
                        {
                        }

                    }
                }
                else
                    Thread.Sleep(500);
            }
            // Cleared only after the loop exits. Until then StartWriting returns without starting
            // another task.
            _isWriting = false;
        }


        /// <summary>
        /// Registry of controls keyed by (first terminal id, second terminal id). The second id
        /// stays empty until UpdateBaxiInstance links a new one. The add and update methods create
        /// it lazily, and WriteToFile and RemoveBaxiInstance treat null as empty.
        /// </summary>
        private ConcurrentDictionary<Tuple<string, string>, BaxiCtrl> _baxiInstances;
    }
}
