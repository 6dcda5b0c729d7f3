/*
 * Drives one payment terminal for a till and collects its settings from properties, the ini file
 * and defaults. Open checks those settings and picks a transport. It then starts five background
 * loops (controller, link layer, two host relays, event dispatch) that talk through message
 * queues. A request method builds a GuiCommand, sends it into the controller's queue and waits a
 * bounded time for the controller's accept or reject. The outcome itself comes back later on
 * another queue, which DoDispatchLoop turns into events. Close cancels any running transaction,
 * stops the loops and transport, and clears _controller so Open can run again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// The public control that an ECR program (or a COM client) creates for one terminal. Its
    /// settings come from the properties below, from the ini file (FileAccessService) and from
    /// DefaultValues, in that order of precedence. An int setting of -1 and a string setting of ""
    /// mean "not set". A property setter refuses a bad value: the old value stays, and
    /// MethodRejectCode and MethodRejectInfo tell why.
    /// </summary>
    [ComSourceInterfaces(typeof(IBaxiEvents))]
    public partial class BaxiCtrl
    {
        /// <summary>
        /// One validator shared by every instance; the property setters, Open and the request
        /// methods all call it.
        /// </summary>
        private static readonly InputValidator _propertyValidator = new InputValidator();

        /// <summary>
        /// Set by every accepted property assignment; while it is true, FileAccessService does not
        /// read the ini file, and only DefaultValues fill in what is still unset.
        /// </summary>
        internal bool _BaxiPropertiesManuallySet;

        // Logging
        internal string _LogFilePath = "";
        /// <summary>
        /// The null test comes first, so the validator never sees null; a refused path leaves the
        /// previous one in place.
        /// </summary>
        public string LogFilePath { get { return _LogFilePath; } set { SetString(ref _LogFilePath, value, value != null && _propertyValidator.ValidateLogFilePath(value), MethodReject.PROPERTY_LOG_FILE_PATH); } }

        internal string _LogFilePrefix = "";
        /// <summary>
        /// FileAccessService assigns this too, when it fills in defaults. That assignment either
        /// keeps the current prefix or puts the built-in default in place of an empty one; neither
        /// counts as set by hand, so a later Open still reads the ini file.
        /// </summary>
        public string LogFilePrefix
        {
            get { return _LogFilePrefix; }
            set
            {
                // Computed before SetString changes the field. It is false when the value equals
                // the current prefix, or when the prefix is still "" and the value is the
                // DefaultValues prefix. So filling in the default does not count, but putting
                // "abc" in place of "xyz" does.
                bool byHand = value != _LogFilePrefix && !(_LogFilePrefix == "" && value == DefaultValues.Instance.GetStringDefaultValue("LogFilePrefix"));
                // SetString always raises the by-hand flag on success, so its previous state is
                // kept here to be put back.
                bool wasManuallySet = _BaxiPropertiesManuallySet;
                // Only an accepted assignment that is not by hand restores the flag; a refused one
                // never touched it.
                if (SetString(ref _LogFilePrefix, value, value != null && _propertyValidator.ValidateLogFilePrefix(value), MethodReject.PROPERTY_LOG_FILE_PREFIX) && !byHand)
                {
                    _BaxiPropertiesManuallySet = wasManuallySet;
                }
            }
        }

        internal int _logAutoDeleteDays = -1;
        /// <summary>
        /// No validator: any int is accepted, including -1, which makes the setting unset again.
        /// </summary>
        public int LogAutoDeleteDays { get { return _logAutoDeleteDays; } set { SetInt(ref _logAutoDeleteDays, value); } }

        internal int _TraceLevel = -1;
        public int TraceLevel { get { return _TraceLevel; } set { SetInt(ref _TraceLevel, value, _propertyValidator.ValidateTraceLevel(value), MethodReject.PROPERTY_TRACE_LEVEL); } }

        /// <summary>
        /// The ini file the settings were last read from; FileAccessService sets it.
        /// </summary>
        public string PathForBaxiIni { get; internal set; } = "";

        // Terminal connection
        internal string _SerialDriver = "";
        /// <summary>
        /// Accepted with no check, null included.
        /// </summary>
        public string SerialDriver { get { return _SerialDriver; } set { SetString(ref _SerialDriver, value); } }

        internal int _BaudRate = -1;
        public int BaudRate { get { return _BaudRate; } set { SetInt(ref _BaudRate, value, _propertyValidator.ValidateBaudRate(value), MethodReject.PROPERTY_BAUD_RATE); } }

        internal int _ComPort = -1;
        /// <summary>
        /// Whatever transport CreateTerminalIO picks, Open passes ComPort, BaudRate and
        /// DeviceString to its Open.
        /// </summary>
        public int ComPort { get { return _ComPort; } set { SetInt(ref _ComPort, value, _propertyValidator.ValidateComPort(value), MethodReject.PROPERTY_COM_PORT); } }

        /// <summary>
        /// Needed (not empty) only with ComPort 0; Open checks that pair.
        /// </summary>
        internal string _DeviceString = "";
        public string DeviceString { get { return _DeviceString; } set { SetString(ref _DeviceString, value); } }

        internal int _PowerCycleCheck = -1;
        public int PowerCycleCheck { get { return _PowerCycleCheck; } set { SetInt(ref _PowerCycleCheck, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_POWER_CYCLE_CHECK); } }

        internal int _TidSupervision = -1;
        public int TidSupervision { get { return _TidSupervision; } set { SetInt(ref _TidSupervision, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_TID_SUPERVISION); } }

        internal int _BufferSize = -1;
        /// <summary>
        /// Open hands _BufferSize to the link layer, the host relay, and the TCP server and serial
        /// transports.
        /// </summary>
        public int BufferSize { get { return _BufferSize; } set { SetInt(ref _BufferSize, value); } }

        internal int _DelegateCommunication = -1;
        /// <summary>
        /// When 1, the host program carries the bytes itself: CreateTerminalIO builds a DelegateIO
        /// and SendToLinkLayer feeds received bytes back in.
        /// </summary>
        public int DelegateCommunication { get { return _DelegateCommunication; } set { SetInt(ref _DelegateCommunication, value); } }

        /// <summary>
        /// Read directly by Open and the log header; it has no property.
        /// </summary>
        internal int _LinkControlTimeout = -1;

        // Host
        internal int _HostPort = -1;
        /// <summary>
        /// Open starts the host relay with HostPort and HostIpAddress.
        /// </summary>
        public int HostPort { get { return _HostPort; } set { SetInt(ref _HostPort, value, _propertyValidator.ValidateHostIpPort(value), MethodReject.PROPERTY_HOST_PORT); } }

        internal string _HostIpAddress = "";
        public string HostIpAddress { get { return _HostIpAddress; } set { SetString(ref _HostIpAddress, value, _propertyValidator.ValidateHostIpAddress(value), MethodReject.PROPERTY_HOST_IP_ADDRESS); } }

        // Device attributes sent to the terminal
        internal string _VendorInfoExtended = "";
        public string VendorInfoExtended { get { return _VendorInfoExtended; } set { SetString(ref _VendorInfoExtended, value, value != null && _propertyValidator.ValidateVendorInfoExtended(value), MethodReject.PROPERTY_VENDOR_INFO_EXTENDED); } }

        internal int _CutterSupport = -1;
        public int CutterSupport { get { return _CutterSupport; } set { SetInt(ref _CutterSupport, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_CUTTER_SUPPORT); } }

        internal int _PrinterWidth = -1;
        public int PrinterWidth { get { return _PrinterWidth; } set { SetInt(ref _PrinterWidth, value, _propertyValidator.ValidatePrinterWidth(value), MethodReject.PROPERTY_PRINTER_WIDTH); } }

        internal int _DisplayWidth = -1;
        public int DisplayWidth { get { return _DisplayWidth; } set { SetInt(ref _DisplayWidth, value, _propertyValidator.ValidateDisplayWidth(value), MethodReject.PROPERTY_DISPLAY_WIDTH); } }

        internal int _IndicateEotTransaction = -1;
        public int IndicateEotTransaction { get { return _IndicateEotTransaction; } set { SetInt(ref _IndicateEotTransaction, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_INDICATE_EOT_TRANSACTION); } }

        internal int _AutoGetCustomerInfo = -1;
        public int AutoGetCustomerInfo { get { return _AutoGetCustomerInfo; } set { SetInt(ref _AutoGetCustomerInfo, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_AUTO_GET_CUSTOMER_INFO); } }

        internal int _TerminalReady = -1;
        public int TerminalReady { get { return _TerminalReady; } set { SetInt(ref _TerminalReady, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_TERMINAL_READY); } }

        internal int _UseDisplayTextID = -1;
        public int UseDisplayTextID { get { return _UseDisplayTextID; } set { SetInt(ref _UseDisplayTextID, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_DISPLAY_ID); } }

        internal int _UseExtendedLocalMode = -1;
        public int UseExtendedLocalMode { get { return _UseExtendedLocalMode; } set { SetInt(ref _UseExtendedLocalMode, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_EXTENDED_LOCALMODE); } }

        internal int _UseSplitDisplayText = -1;
        public int UseSplitDisplayText { get { return _UseSplitDisplayText; } set { SetInt(ref _UseSplitDisplayText, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_DO_NOT_SPLIT_DISPLAY_TEXT); } }

        internal int _AlwaysUseTotalAmountInExtendedLM = -1;
        public int AlwaysUseTotalAmountInExtendedLM { get { return _AlwaysUseTotalAmountInExtendedLM; } set { SetInt(ref _AlwaysUseTotalAmountInExtendedLM, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_ALWAYS_USE_TOTAL_AMOUNT_IN_EXTENDEDLM); } }

        internal int _PreventLoyaltyFromPurchase = -1;
        public int PreventLoyaltyFromPurchase { get { return _PreventLoyaltyFromPurchase; } set { SetInt(ref _PreventLoyaltyFromPurchase, value); } }

        internal int _PinByPass = -1;
        public int PinByPass { get { return _PinByPass; } set { SetInt(ref _PinByPass, value); } }

        internal int _SplitAcquiring = -1;

        // Message router and socket listener
        internal int _MsgRouterOn = -1;
        /// <summary>
        /// Consulted only when DelegateCommunication, BluetoothTunnel and SocketListener are all
        /// not 1.
        /// </summary>
        public int MsgRouterOn { get { return _MsgRouterOn; } set { SetInt(ref _MsgRouterOn, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_MSG_ROUTER_ON); } }

        internal string _MsgRouterIpAddress = "";
        public string MsgRouterIpAddress { get { return _MsgRouterIpAddress; } set { SetString(ref _MsgRouterIpAddress, value, _propertyValidator.ValidateHostIpAddress(value), MethodReject.PROPERTY_MSG_ROUTER_IP_ADDRESS); } }

        internal int _MsgRouterPort = -1;
        public int MsgRouterPort { get { return _MsgRouterPort; } set { SetInt(ref _MsgRouterPort, value, _propertyValidator.ValidateHostIpPort(value), MethodReject.PROPERTY_MSG_ROUTER_PORT); } }

        internal int _SocketListener = -1;
        /// <summary>
        /// A BluetoothTunnel of 1 also uses the TCP server on SocketListenerPort, so that port
        /// matters in both cases.
        /// </summary>
        public int SocketListener { get { return _SocketListener; } set { SetInt(ref _SocketListener, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_SOCKET_LISTENER); } }

        internal int _SocketListenerPort = -1;
        public int SocketListenerPort { get { return _SocketListenerPort; } set { SetInt(ref _SocketListenerPort, value, _propertyValidator.ValidateSocketListenerPort(value), MethodReject.PROPERTY_SOCKET_LISTENER_PORT); } }

        internal string _SocketListenerAddress = "";
        public string SocketListenerAddress { get { return _SocketListenerAddress; } set { SetString(ref _SocketListenerAddress, value); } }

        internal int _BluetoothTunnel = -1;
        public int BluetoothTunnel { get { return _BluetoothTunnel; } set { SetInt(ref _BluetoothTunnel, value, _propertyValidator.ValidateBoolean(value), MethodReject.PROPERTY_BLUETOOTH_TUNNEL); } }

        // Multi-instance and multi-currency
        internal int _UseMultiInstance = -1;
        /// <summary>
        /// When 1, Open refuses a ClientID that CheckMultiInstanceClientId rejects and writes it to
        /// MultiInstanceConfigFile once the transport is open; Close removes it again.
        /// </summary>
        public int UseMultiInstance { get { return _UseMultiInstance; } set { SetInt(ref _UseMultiInstance, value); } }

        internal string _MultiInstanceConfigFile = "";
        public string MultiInstanceConfigFile { get { return _MultiInstanceConfigFile; } set { SetString(ref _MultiInstanceConfigFile, value); } }

        internal string _ClientID = "";
        public string ClientID { get { return _ClientID; } set { SetString(ref _ClientID, value, value != null && _propertyValidator.ValidateClientID(value), MethodReject.PROPERTY_CLIENT_ID); } }

        internal int _UseMultiCurrency = -1;
        /// <summary>
        /// When 1, Open loads MultiCurrencyPath into memory and refuses to open unless that returns
        /// 1; Close disposes it.
        /// </summary>
        public int UseMultiCurrency { get { return _UseMultiCurrency; } set { SetInt(ref _UseMultiCurrency, value); } }

        internal string _MultiCurrencyPath = "";
        public string MultiCurrencyPath { get { return _MultiCurrencyPath; } set { SetString(ref _MultiCurrencyPath, value); } }

        // Mobile and companion devices
        internal int _MobileInfra = -1;
        public int MobileInfra { get { return _MobileInfra; } set { SetInt(ref _MobileInfra, value); } }

        internal string _BeaconServiceUUID = "";
        public string BeaconServiceUUID { get { return _BeaconServiceUUID; } set { SetString(ref _BeaconServiceUUID, value); } }

        internal string _MerchantUrl = "";
        public string MerchantUrl { get { return _MerchantUrl; } set { SetString(ref _MerchantUrl, value); } }

        internal string _PaymentUrl = "";
        public string PaymentUrl { get { return _PaymentUrl; } set { SetString(ref _PaymentUrl, value); } }

        internal string _Token = "";
        public string Token { get { return _Token; } set { SetString(ref _Token, value); } }

        internal string _MerchantId = "";
        public string MerchantId { get { return _MerchantId; } set { SetString(ref _MerchantId, value); } }

        internal string _CurrencyCode = "";
        public string CurrencyCode { get { return _CurrencyCode; } set { SetString(ref _CurrencyCode, value); } }

        internal string _BLESerialPort = "";
        public string BLESerialPort { get { return _BLESerialPort; } set { SetString(ref _BLESerialPort, value); } }

        internal int _LedEnabled = -1;
        public int LedEnabled { get { return _LedEnabled; } set { SetInt(ref _LedEnabled, value); } }

        // Read-only: learnt from the terminal, or the result of the last call

        /// <summary>
        /// The version of this assembly, for example "1.0.0.0".
        /// </summary>
        public string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

        /// <summary>
        /// The terminal's ID: the ini file name part, or what the terminal reports.
        /// </summary>
        internal string _TerminalID = "";
        /// <summary>
        /// Read-only for callers; the library fills _TerminalID itself.
        /// </summary>
        public string TerminalID { get { return _TerminalID; } }

        public string TerminalSwVersion { get; internal set; } = "";
        public string TermType { get; internal set; } = "";
        public string TerminalDeviceData_TLD { get; internal set; } = "";

        /// <summary>
        /// A MethodReject code telling why the last method call or property assignment was
        /// refused; MethodReject.NOT_SET until then.
        /// </summary>
        public int MethodRejectCode { get; internal set; } = MethodReject.NOT_SET;
        /// <summary>
        /// Always filled together with MethodRejectCode, from MethodReject.GetMethodRejectString,
        /// by a refused setter or by Reject.
        /// </summary>
        public string MethodRejectInfo { get; internal set; } = "";

        /// <summary>
        /// Set when the terminal announces UTF-8 text; otherwise text is ISO-8859-1. Shared by all
        /// instances.
        /// </summary>
        public static bool IsUTF8EncodingEnabled { get; internal set; }

        /// <summary>
        /// Stores an accepted value and marks the settings as set by hand; a refused value leaves
        /// the field as it was and records rejectCode. Returns whether the value was accepted.
        /// </summary>
        private bool SetInt(ref int field, int value, bool valid = true, int rejectCode = MethodReject.NOT_SET)
        {
            // A refusal returns before touching either the field or the by-hand flag.
            if (!valid)
            {
                SetPropertyReject(rejectCode);
                return false;
            }
            field = value;
            // Any accepted value counts as set by hand, even -1 or a value equal to the current
            // one.
            _BaxiPropertiesManuallySet = true;
            return true;
        }

        /// <summary>
        /// The string counterpart of SetInt.
        /// </summary>
        private bool SetString(ref string field, string value, bool valid = true, int rejectCode = MethodReject.NOT_SET)
        {
            if (!valid)
            {
                SetPropertyReject(rejectCode);
                return false;
            }
            field = value;
            _BaxiPropertiesManuallySet = true;
            return true;
        }

        /// <summary>
        /// Shared by refused setters and refused method calls, so MethodRejectCode and
        /// MethodRejectInfo always describe the latest refusal of either kind.
        /// </summary>
        private void SetPropertyReject(int rejectCode)
        {
            MethodRejectCode = rejectCode;
            MethodRejectInfo = MethodReject.GetMethodRejectString(rejectCode);
        }

        // Running parts, set by Open and cleared by Close

        /// <summary>
        /// How long a call waits for the controller's answer.
        /// </summary>
        private const int CONTROLLER_RESPONSE_TIMEOUT = 5000;

        /// <summary>
        /// Created anew by every Open; DoDispatchLoop also logs through it.
        /// </summary>
        private FileAccessService _fileAccess;
        private MultiCurrency _multiCurrency;
        private TerminalIO _terminalIO;
        private PclIO _pclIO;
        private DFS13Controller _controller;
        private DFS13LinkLayerRs232SM _linkLayer;
        private HostSM _hostSM;
        private HostMSTMS _hostMSTMS;
        /// <summary>
        /// The controller's inbox: request methods send GuiCommands here, and Open also hands it to
        /// the link layer, the host relays and the TCP server and serial transports.
        /// </summary>
        private MessageQueueNets _QODFS13Controller;
        /// <summary>
        /// Carries what the controller passes on to the till; DoDispatchLoop is its only reader.
        /// </summary>
        private MessageQueueNets _QOBaxiCtrl;
        /// <summary>
        /// Carries the controller's accept or reject for each command to SendToController.
        /// </summary>
        private MessageQueueNets _QOBaxiCtrlMsgRec;
        /// <summary>
        /// The five loops Open started; Close joins and clears them.
        /// </summary>
        private List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Keeps DoDispatchLoop going. Close clears it and then cancels the pending receive,
        /// because clearing it alone would not wake the loop.
        /// </summary>
        private bool _dispatchRunning;
        /// <summary>
        /// The last bank-mode status reported, so SetBankMode raises its event only on a change.
        /// </summary>
        private bool _bankMode;

        /// <summary>
        /// Issuer-id length the terminal announced in its attributes; the local-mode getters need it.
        /// </summary>
        internal int _issuerIdLength = 2;

        /// <summary>
        /// These are raised on DoDispatchLoop's thread. The exceptions are OnActivateBTCompanion
        /// and an OnError for a failed transport, which Open raises on the caller's thread.
        /// </summary>
        public event DisplayTextEventHandler OnDisplayText;
        public event PrintTextEventHandler OnPrintText;
        public event BaxiErrorEventHandler OnError;
        public event LocalModeEventHandler OnLocalMode;
        public event StdRspReceivedHandler OnStdRsp;
        public event TLDReceivedHandler OnTLDReceived;
        public event TerminalReadyEventHandler OnTerminalReady;
        public event LastFinancialResultEventHandler OnLastFinancialResult;
        public event JsonReceivedHandler OnJsonReceived;
        public event BarcodeReaderEventHandler OnBarcodeReader;
        public event ActivateBTCompanionEventHandler OnActivateBTCompanion;
        public event BankModeTransactionStatusEventHandler OnBankModeTransactionStatus;

        /// <summary>
        /// Reads the settings, checks them, starts the controller, link layer, host relays and
        /// event dispatch threads, and opens the transport to the terminal. Returns 1 when open.
        /// </summary>
        public int Open()
        {
            // A non-null _controller is what marks the control as open; Close sets it back to
            // null.
            if (_controller != null)
                return Reject(MethodReject.ALREADY_OPEN);

            // The ini file is read before Initialize fills in defaults. With settings set by hand
            // the ini file is skipped, as the class summary says.
            _fileAccess = new FileAccessService();
            _fileAccess.ReadPropertiesFromIniFile(this);
            _fileAccess.Initialize(this);
            // Checked only after the ini file and defaults have filled in, so the settings are
            // judged as they will be used.
            int result = _propertyValidator.ValidateForOpen(this);
            if (result != (int)Baxi.Errors.BAXI_OK)
                return Reject(result);
            if (UseMultiInstance == 1)
            {
                // MethodReject.NOT_SET here means the client ID raised no objection.
                result = _fileAccess.CheckMultiInstanceClientId(ClientID, MultiInstanceConfigFile);
                if (result != MethodReject.NOT_SET)
                    return Reject(result);
            }
            if (UseMultiCurrency == 1)
            {
                _multiCurrency = new MultiCurrency();
                result = _multiCurrency.ReadMultiCurrencyToMemory(MultiCurrencyPath);
                if (result != 1)
                    return Reject(result);
            }

            // The factory hands out the same queue objects on every Open, which is why they are
            // drained below.
            MessageQueueFactory factory = MessageQueueFactory.GetInstance(_fileAccess);
            _QODFS13Controller = factory.getQueueObject(QueueType.DFS13_CONTROLLER);
            _QOBaxiCtrl = factory.getQueueObject(QueueType.BAXI_CTRL);
            _QOBaxiCtrlMsgRec = factory.getQueueObject(QueueType.BAXI_CTRL_MSG_REC);
            MessageQueueNets qoLowLevel = factory.getQueueObject(QueueType.DFS13_LOW_LEVEL);
            MessageQueueNets qoHost = factory.getQueueObject(QueueType.HOST);
            MessageQueueNets qoHostMSTMS = factory.getQueueObject(QueueType.HOSTMSTMS);
            // The queues outlive a Close, so what a previous session left behind is dropped.
            foreach (MessageQueueNets queue in new[] { _QODFS13Controller, _QOBaxiCtrl, _QOBaxiCtrlMsgRec, qoLowLevel, qoHost, qoHostMSTMS })
            {
                Message stale = null;
                // Receive with timeout 0 takes one waiting message per pass; the count is checked
                // again each time, so the loop ends once the queue is empty.
                while (queue.NumberOfMessagesInQueue() > 0)
                    queue.Receive("BaxiCtrl.Open", ref stale, 0);
            }

            // Failing here leaves _controller null, so the control stays closed and Open can be
            // called again.
            _terminalIO = CreateTerminalIO(factory, qoLowLevel);
            if (_terminalIO == null || !_terminalIO.Open(ComPort, BaudRate, DeviceString))
            {
                // _pclIO is only set when the Bluetooth path ran, so this closes just the bridge
                // that path opened.
                _pclIO?.ClosePCLConnection();
                RaiseError(Error.ERR_OPEN_TERMINAL_IO_FAIL);
                return Reject(MethodReject.UNABLE_TO_PROCESS);
            }
            // Written only after the transport opened, so a failed Open leaves no client-ID entry
            // behind.
            if (UseMultiInstance == 1)
                _fileAccess.WriteClientIdToFile(ClientID, MultiInstanceConfigFile);

            // The controller and link layer are built only after the transport is open, since both
            // are handed _terminalIO.
            _controller = new DFS13Controller(this, _terminalIO, _fileAccess);
            _linkLayer = new DFS13LinkLayerRs232SM(_QODFS13Controller, qoLowLevel, _terminalIO, _fileAccess, _BufferSize);
            _hostSM = new HostSM(qoHost, _QODFS13Controller, _BufferSize);
            _hostSM.StartHost(HostPort, HostIpAddress, HostSM.APPLICATION_TIMEOUT, _fileAccess);
            _hostMSTMS = new HostMSTMS(qoHostMSTMS, _QODFS13Controller);
            // The second relay starts with port 0 and an empty address.
            _hostMSTMS.StartHost(0, "", HostMSTMS.APPLICATION_TIMEOUT, _fileAccess, null);
            // Set before the threads start; otherwise DoDispatchLoop would see false and return at
            // once.
            _dispatchRunning = true;
            foreach (ThreadStart loop in new ThreadStart[] { _controller.DoMainControllerLoop, _linkLayer.DoMainLinkLayerLoop,
                _hostSM.DoMainHostSMLoop, _hostMSTMS.DoMainHostSMLoop, DoDispatchLoop })
            {
                // Background threads do not keep the process alive if the program exits without
                // calling Close.
                Thread thread = new Thread(loop) { IsBackground = true };
                thread.Start();
                _threads.Add(thread);
            }
            _fileAccess.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Open", Thread.CurrentThread.ManagedThreadId.ToString(), false);
            return 1;
        }

        /// <summary>
        /// The transport DelegateCommunication, BluetoothTunnel, SocketListener or MsgRouterOn
        /// chooses, in that order; the serial line otherwise. Null when the Bluetooth companion
        /// cannot be brought up.
        /// </summary>
        private TerminalIO CreateTerminalIO(MessageQueueFactory factory, MessageQueueNets qoLowLevel)
        {
            // The checks run in a fixed order, so the first setting equal to 1 wins. For example,
            // with both SocketListener and MsgRouterOn at 1, the TCP server is used and the router
            // is never contacted.
            if (DelegateCommunication == 1)
            {
                DelegateIO delegateIO = new DelegateIO(TerminalID, qoLowLevel, _fileAccess);
                // DelegateIO's requests are forwarded through BaxiCtrl's own events so the host
                // program subscribes in one place. OnIsOpenDelegate answers false when nobody
                // subscribed.
                delegateIO.OnSendMessageToTerminal += (id, buffer, length) => OnSendMessageToTerminal?.Invoke(id, buffer, length);
                delegateIO.OnIsOpenDelegate += id => OnIsOpenDelegate != null && OnIsOpenDelegate(id);
                delegateIO.OnCoreDisconnectTerminal += id => OnCoreDisconnectTerminal?.Invoke(id);
                return delegateIO;
            }
            // The companion must come up first; if it does not, Open fails with
            // ERR_OPEN_TERMINAL_IO_FAIL.
            if (BluetoothTunnel == 1 && !StartBluetoothCompanion())
                return null;
            // With a Bluetooth tunnel, once the companion is up, the same TCP server as
            // SocketListener is used, on SocketListenerPort.
            if (BluetoothTunnel == 1 || SocketListener == 1)
                return new TcpServerIO(SocketListenerPort, _QODFS13Controller, qoLowLevel, _LinkControlTimeout, _fileAccess, _BufferSize);
            if (MsgRouterOn == 1)
            {
                TcpIO tcpIO = new TcpIO(MsgRouterIpAddress, MsgRouterPort, factory);
                // A failed connect yields null, which Open treats as a failed transport.
                return tcpIO.Connect() ? tcpIO : null;
            }
            // The serial transport is the fallback when no other transport setting is 1.
            return new NetsSerialIO(_QODFS13Controller, qoLowLevel, _BufferSize);
        }

        /// <summary>
        /// Brings up the paired Bluetooth companion through the PCL bridge and tells the till how
        /// it went.
        /// </summary>
        private bool StartBluetoothCompanion()
        {
            // Kept in the field so a failed Open and Close can close the bridge.
            _pclIO = new PclIO();
            string name = "", address = "";
            bool activated = false;
            // Each step runs only if the previous one succeeded. Activation is asked for only when
            // the paired companion is not yet activated, so an already active companion goes
            // straight to waiting for the connection.
            bool ok = _pclIO.OpenPCLConnection() && _pclIO.GetFirstPairedPCLCompanion(ref name, ref address, ref activated)
                && (activated || _pclIO.ActivatePCLCompanion(address)) && _pclIO.WaitForPCLConnection();
            // Raised on success and failure alike; sucess carries the outcome and resultData the
            // companion name found.
            OnActivateBTCompanion?.Invoke(this, new ActivateBTCompanionEventArgs { resultData = name, sucess = ok });
            return ok;
        }

        /// <summary>
        /// Closes the terminal session: a running transaction is cancelled first, then every loop
        /// stops and the transport closes. Returns 1 when closed.
        /// </summary>
        public int Close()
        {
            // Closing a control that is not open is refused with NOT_ACTIVE and returns 0.
            if (_controller == null)
                return Reject(MethodReject.NOT_ACTIVE);
            // A transaction still running is cancelled first. The 1500 ms pause gives the cancel
            // time to go through before the close command follows.
            if (_controller.IsBusy)
            {
                new InjectAbort(_QODFS13Controller).DelayedAdminCancel();
                Thread.Sleep(1500);
            }
            // The controller's answer is awaited up to CONTROLLER_RESPONSE_TIMEOUT but not looked
            // at, so Close goes on either way.
            SendToController(new GuiCommand(GuiCommand.enCommand.GUICMD_CLOSE));
            // The loops are told to stop before they are joined, so the joins below normally do
            // not wait out their timeouts.
            _controller.Stop();
            _linkLayer.StopLinkLayerLoop();
            _hostSM.Stop();
            _hostMSTMS.Stop();
            _dispatchRunning = false;
            // DoDispatchLoop waits with no timeout, so cancelling the receive is what lets it see
            // the cleared flag.
            _QOBaxiCtrl.CancelReceiving();
            foreach (Thread thread in _threads)
                thread.Join(CONTROLLER_RESPONSE_TIMEOUT);
            _threads.Clear();
            _hostSM.StopHostSM();
            // The transport is closed only after the loops that use it have been stopped.
            _terminalIO.Close(true);
            _pclIO?.ClosePCLConnection();
            _multiCurrency?.Dispose();
            if (UseMultiInstance == 1)
                _fileAccess.RemoveClientIdFromFile(ClientID, MultiInstanceConfigFile);
            _fileAccess.WriteToLog(EnTraceLevel.LogTrace, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Close", Thread.CurrentThread.ManagedThreadId.ToString(), false);
            // Cleared last: Open checks _controller to refuse a second open, and SendCommand
            // refuses requests while it is null.
            _controller = null;
            _terminalIO = null;
            _pclIO = null;
            _multiCurrency = null;
            return 1;
        }

        /// <summary>
        /// Copies the arguments into a transaction command, and the validator judges that built
        /// command. A return of 1 means the controller accepted the request; the transaction's
        /// outcome arrives later through the events.
        /// </summary>
        public int TransferAmount(TransferAmountArgs args)
        {
            GuiCommand cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_TRANSACTION)
            {
                OperID = args.OperID, Type1 = args.Type1, Amount1 = args.Amount1, Type2 = args.Type2, Amount2 = args.Amount2,
                Type3 = args.Type3, Amount3 = args.Amount3, Data = args.HostData, ArticleDetails = args.ArticleDetails,
                PaymentConditionCode = args.PaymentConditionCode, AuthCode = args.AuthCode, OptionalData = args.OptionalData
            };
            return SendCommand(cmd, _propertyValidator.ValidateForTransferAmount(cmd));
        }

        public int Administration(AdministrationArgs args)
        {
            // AdmCode and OperID go into the command and are also checked directly by
            // ValidateForAdmin.
            GuiCommand cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_ADMINISTRATION) { AdminCode = args.AdmCode, OperID = args.OperID, OptionalData = args.OptionalData };
            return SendCommand(cmd, _propertyValidator.ValidateForAdmin(args.AdmCode, args.OperID));
        }

        public int TransferCardData(TransferCardDataArgs args)
        {
            // The validator checks the int TrackType, while the command carries it narrowed to a
            // byte.
            GuiCommand cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_TRANSFER_CARDDATA) { TrackType = (byte)args.TrackType, TrackData = args.TrackData };
            return SendCommand(cmd, _propertyValidator.ValidateForTransferCardData(args.TrackType, args.TrackData));
        }

        public int SendTld(SendTldArgs args)
        {
            TLDParser.enType type;
            GuiCommand cmd;
            // Three checks in turn, each with its own reject code: known type, valid field,
            // command built. Only a command that passes all three is sent, with nothing further to
            // validate.
            if (!TLDParser.GetTldTypeFromString(args.TldType, out type))
                return Reject(MethodReject.ARG_TLD_UNKNOWN_TYPE);
            if (!TLDParser.ValidateTldField(type, args.TldField))
                return Reject(MethodReject.ARG_TLD_BAD_FIELD_VALUE);
            if (!TLDParser.BuildGuiCmdSendDataFromTLD(type, args.TldField, out cmd))
                return Reject(MethodReject.ARG_TLD_COULD_NOT_BUILD);
            return SendCommand(cmd, (int)Baxi.Errors.BAXI_OK);
        }

        /// <summary>
        /// A print request larger than the terminal takes in one message goes as several parts.
        /// </summary>
        public int SendJson(SendJsonArgs args)
        {
            GuiCommand cmd;
            // Splitting happens only when the JSON is longer than
            // JSON_ITU_PRINT_MAXIMUM_DATA_TOTAL_LENGTH and also contains JSON_TAG_PRINT_MESSAGE. A
            // long request without that tag still goes as one command.
            if (args.JsonData.Length > ECRPrintJsonParser.JSON_ITU_PRINT_MAXIMUM_DATA_TOTAL_LENGTH && args.JsonData.Contains(ECRPrintJsonParser.JSON_TAG_PRINT_MESSAGE))
            {
                int result = 1;
                foreach (GuiCommand part in ECRPrintJsonParser.renderECRPrintJsonMsg(args.JsonData, args.SubFunction, ECRPrintJsonParser.JSON_ITU_PRINT_MAXIMUM_DATA_TOTAL_LENGTH))
                    result = result == 1 ? SendCommand(part, (int)Baxi.Errors.BAXI_OK) : result;
                return result;
            }
            // Anything not split goes as a single command carrying SubFunction.
            JsonParser.BuildGuiCmdSendDataFromJson(args.JsonData, args.SubFunction, out cmd);
            return SendCommand(cmd, (int)Baxi.Errors.BAXI_OK);
        }

        public int BiBAdministration(BiBAdministrationArgs args)
        {
            // The BiB administration command holds only AdminCode and OperID, both of which
            // ValidateForBibAdmin checks.
            GuiCommand cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_BIB_ADMINISTRATION) { AdminCode = args.AdmCode, OperID = args.OperId };
            return SendCommand(cmd, _propertyValidator.ValidateForBibAdmin(args.AdmCode, args.OperId));
        }

        public int BiBTransaction(BiBTransactionArgs args)
        {
            GuiCommand cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_BIB_TRANSACTION);
            // The validation result is passed to SendCommand, which sends the converted data only
            // when it is BAXI_OK.
            int result = _propertyValidator.ValidateForBibTransaction(args);
            cmd.bibData = new string(Conversions.ByteArr2CharArr(args.TransactionData, args.TransactionData.Length));
            return SendCommand(cmd, result);
        }

        /// <summary>
        /// Bytes the host program received from the terminal, with DelegateCommunication.
        /// </summary>
        public void SendToLinkLayer(byte[] buffer, int len)
        {
            (_terminalIO as DelegateIO)?.SendToLinkLayer(buffer, len);
        }

        /// <summary>
        /// These three are used only with DelegateCommunication; CreateTerminalIO routes
        /// DelegateIO's requests through them.
        /// </summary>
        public event SendMessageToTerminalEventHandler OnSendMessageToTerminal;
        public event IsOpenDelegateEventHandler OnIsOpenDelegate;
        public event DisconnectTerminalEventHandler OnCoreDisconnectTerminal;

        /// <summary>
        /// Hands a checked command to the controller and waits for its answer.
        /// </summary>
        private int SendCommand(GuiCommand cmd, int validationResult)
        {
            // Validation is checked before the open state, so a bad argument reports its own
            // reason even while closed.
            if (validationResult != (int)Baxi.Errors.BAXI_OK)
                return Reject(validationResult);
            if (_controller == null)
                return Reject(MethodReject.NOT_ACTIVE);
            GuiCommandResp resp = SendToController(cmd);
            // No answer within CONTROLLER_RESPONSE_TIMEOUT, or an answer of another type, both end
            // up here.
            if (resp == null)
                return Reject(Error.ERR_NO_RESPONSE_FROM_CONTROLLER);
            // Only ACCEPT returns 1. Each rejection maps to its own MethodReject code, and any
            // other status becomes UNABLE_TO_PROCESS.
            switch (resp.status)
            {
                case GuiCommandResp.Status.ACCEPT: return 1;
                case GuiCommandResp.Status.REJECT_BUSY_WITH_REQ: return Reject(MethodReject.PROCESSING_PREVIOUS_COMMAND);
                case GuiCommandResp.Status.REJECT_CLOSED: return Reject(MethodReject.NOT_ACTIVE);
                case GuiCommandResp.Status.REJECT_BUSY_WITH_ADM: return Reject(MethodReject.TERMINAL_BUSY_ADM);
                default: return Reject(MethodReject.UNABLE_TO_PROCESS);
            }
        }

        /// <summary>
        /// Sends the command to the controller's inbox and then waits up to
        /// CONTROLLER_RESPONSE_TIMEOUT on the reply queue. It returns null on a timeout or when the
        /// reply is not a GuiCommandResp.
        /// </summary>
        private GuiCommandResp SendToController(GuiCommand cmd)
        {
            Message resp = null;
            _QODFS13Controller.Send(cmd, false);
            _QOBaxiCtrlMsgRec.Receive("BaxiCtrl.SendToController", ref resp, CONTROLLER_RESPONSE_TIMEOUT);
            return resp as GuiCommandResp;
        }

        /// <summary>
        /// Records the reason and returns 0, the failure value of every public method here.
        /// </summary>
        private int Reject(int code)
        {
            SetPropertyReject(code);
            return 0;
        }

        /// <summary>
        /// Raises OnError on the caller's thread, with the text from Error.GetErrorString.
        /// </summary>
        private void RaiseError(int code)
        {
            OnError?.Invoke(this, new BaxiErrorEventArgs { ErrorCode = code, ErrorString = Error.GetErrorString(code) });
        }

        /// <summary>
        /// Raises the events for what the controller hands on, on this loop's own thread.
        /// </summary>
        private void DoDispatchLoop()
        {
            Message msg = null;
            while (_dispatchRunning)
            {
                // The -1 timeout waits with no limit; only a message or Close's CancelReceiving
                // wakes it.
                _QOBaxiCtrl.Receive("BaxiCtrl.DoDispatchLoop", ref msg, -1);
                try
                {
                    // An exception from a handler is logged and the loop moves on to the next
                    // message, so one faulty handler does not stop event delivery.
                    Dispatch(msg);
                }
                catch (Exception ex)
                {
                    _fileAccess.WriteToLog(EnTraceLevel.LogError, BaxiLogFileNameSuffix.Appl, DateTime.Now.TimeOfDay.ToString(), "Dispatch: " + ex, Thread.CurrentThread.ManagedThreadId.ToString(), false);
                }
            }
        }

        private void Dispatch(Message msg)
        {
            // Each message type maps to one event; an unrecognised type raises nothing unless it
            // is one of the two commands handled in default.
            switch (msg.UserMessageType)
            {
                case Message.UsrMsgType.DISPLAY_TEXT:
                    OnDisplayText?.Invoke(this, new DisplayTextEventArgs(msg.GetDisplayTextSourceID(), msg.GetDisplayTextID(), msg.GetDisplayText()));
                    break;
                case Message.UsrMsgType.PRINT_TEXT:
                    OnPrintText?.Invoke(this, new PrintTextEventArgs(msg.GetPrintText()));
                    break;
                case Message.UsrMsgType.LOCAL_MODE:
                    OnLocalMode?.Invoke(this, GetLocalModeEventArgs(msg));
                    break;
                case Message.UsrMsgType.LAST_FINANCIAL_RESULT:
                    OnLastFinancialResult?.Invoke(this, GetLastFinancialResultEventArgs(msg));
                    break;
                case Message.UsrMsgType.STANDARD_RESPONSE:
                    OnStdRsp?.Invoke(this, new StdRspReceivedArgs { Response = msg.GetStdRspCodeString() });
                    break;
                case Message.UsrMsgType.BARCODE_READER_TEXT:
                    OnBarcodeReader?.Invoke(this, new BarcodeReaderEventArgs(msg.GetBarcodeReaderText()));
                    break;
                case Message.UsrMsgType.TERMINAL_READY:
                    OnTerminalReady?.Invoke(this, new TerminalReadyEventArgs());
                    break;
                case Message.UsrMsgType.ERROR:
                    // An ERROR message is a ControlCommand; the controller maps its ctrlCmd to the
                    // error code that OnError reports.
                    RaiseError(DFS13Controller.GetErrorCode(((ControlCommand)msg).ctrlCmd));
                    break;
                case Message.UsrMsgType.SEND_DATA:
                    DispatchSendData((DFS13SendDataMessage)msg);
                    break;
                default:
                    // An injected ECR message is reported as a host-contact error. A SENDDATA
                    // command reaching this queue marks an outgoing bank-mode request, so the
                    // status turns on.
                    GuiCommand cmd = msg as GuiCommand;
                    if (cmd != null && cmd.Cmd == GuiCommand.enCommand.GUICMD_INJECTED_ECR_MSG)
                        RaiseError(Error.ERR_HOST_CONTACT);
                    else if (cmd != null && cmd.Cmd == GuiCommand.enCommand.GUICMD_SENDDATA)
                        SetBankMode(true);
                    break;
            }
        }

        private void DispatchSendData(DFS13SendDataMessage msg)
        {
            byte[] tldField;
            string text;
            // The data is tried as a TLD first and as JSON second; if it is neither, no event is
            // raised.
            if (TLDParser.CreateTldFieldFromReceivedSendData(msg, out tldField, out text))
            {
                OnTLDReceived?.Invoke(this, new TLDReceivedArgs(text, tldField));
                // Only a RESP TLD ends bank mode, whereas any received JSON does.
                if (text == "RESP")
                    SetBankMode(false);
            }
            else if (JsonParser.CreateJsonStringFromReceivedSendData(msg, out text))
            {
                OnJsonReceived?.Invoke(this, new JsonReceivedArgs(text));
                SetBankMode(false);
            }
        }

        /// <summary>
        /// A bank-mode request going out turns the status on; its answer turns it off.
        /// </summary>
        private void SetBankMode(bool on)
        {
            // A repeat of the current status returns early, so OnBankModeTransactionStatus fires
            // only on a change.
            if (_bankMode == on)
                return;
            _bankMode = on;
            OnBankModeTransactionStatus?.Invoke(this, new BankModeTransactionStatusEventArgs(on));
        }

        private LocalModeEventArgs GetLocalModeEventArgs(Message msg)
        {
            // Each field comes from its own Message getter; issuer ID and truncated PAN are read
            // with _issuerIdLength.
            return new LocalModeEventArgs
            {
                LocalModeResultData = msg.GetLMResultData(), Result = msg.GetLMResult(), AccumulatorUpdate = msg.GetLMAccumulatorUpdate(),
                IssuerId = msg.GetLMIssuer(_issuerIdLength), TruncatedPan = msg.GetLMTruncatedPan(_issuerIdLength), Timestamp = msg.GetLMTimeStamp(),
                VerificationMethod = msg.GetLMVerificationMethod(), SessionNumber = msg.GetLMSessionNumber(), StanAuth = msg.GetLMStanAuth(),
                SequenceNumber = msg.GetLMSequenceNumber(), TotalAmount = msg.GetLMTotalAmount(), RejectionSource = msg.GetLMRejectionSource(),
                RejectionReason = msg.GetLMRejectionReason(), TipAmount = msg.GetLMTipAmount(), SurchargeAmount = msg.GetLMSurchargeAmount(),
                TerminalID = msg.GetLM_TerminalID(), AcquirerMerchantID = msg.GetLM_AcquirerMerchantID(), CardIssuerName = msg.GetLM_CardIssuerName(),
                ResponseCode = msg.GetLM_ResponseCode(), TCC = msg.GetLM_TCC(), AID = msg.GetLM_AID(), TVR = msg.GetLM_TVR(), TSI = msg.GetLM_TSI(),
                ATC = msg.GetLM_ATC(), AED = msg.GetLM_AED(), IAC = msg.GetLM_IAC(), OrganisationNumber = msg.GetLM_OrganisationNumber(),
                BankAgent = msg.GetLM_BankAgent(), EncryptedPAN = msg.GetLM_EncryptedPAN(), AccountType = msg.GetLM_AccountType(),
                OptionalData = msg.GetLM_OptionalData(), XZCounter = msg.GetLM_XZCounter(), TransactionType = msg.GetLM_TransactionType(),
                PAR = msg.GetLM_PAR(), ProductType = msg.GetLM_ProductType()
            };
        }

        /// <summary>
        /// The last financial result carries the local-mode fields but no XZ counter.
        /// </summary>
        private LastFinancialResultEventArgs GetLastFinancialResultEventArgs(Message msg)
        {
            // Uses the same getters as GetLocalModeEventArgs, with ResultData in place of
            // LocalModeResultData.
            return new LastFinancialResultEventArgs
            {
                ResultData = msg.GetLMResultData(), Result = msg.GetLMResult(), AccumulatorUpdate = msg.GetLMAccumulatorUpdate(),
                IssuerId = msg.GetLMIssuer(_issuerIdLength), TruncatedPan = msg.GetLMTruncatedPan(_issuerIdLength), Timestamp = msg.GetLMTimeStamp(),
                VerificationMethod = msg.GetLMVerificationMethod(), SessionNumber = msg.GetLMSessionNumber(), StanAuth = msg.GetLMStanAuth(),
                SequenceNumber = msg.GetLMSequenceNumber(), TotalAmount = msg.GetLMTotalAmount(), RejectionSource = msg.GetLMRejectionSource(),
                RejectionReason = msg.GetLMRejectionReason(), TipAmount = msg.GetLMTipAmount(), SurchargeAmount = msg.GetLMSurchargeAmount(),
                TerminalID = msg.GetLM_TerminalID(), AcquirerMerchantID = msg.GetLM_AcquirerMerchantID(), CardIssuerName = msg.GetLM_CardIssuerName(),
                ResponseCode = msg.GetLM_ResponseCode(), TCC = msg.GetLM_TCC(), AID = msg.GetLM_AID(), TVR = msg.GetLM_TVR(), TSI = msg.GetLM_TSI(),
                ATC = msg.GetLM_ATC(), AED = msg.GetLM_AED(), IAC = msg.GetLM_IAC(), OrganisationNumber = msg.GetLM_OrganisationNumber(),
                BankAgent = msg.GetLM_BankAgent(), EncryptedPAN = msg.GetLM_EncryptedPAN(), AccountType = msg.GetLM_AccountType(),
                OptionalData = msg.GetLM_OptionalData(), TransactionType = msg.GetLM_TransactionType(),
                PAR = msg.GetLM_PAR(), ProductType = msg.GetLM_ProductType()
            };
        }
    }
}
