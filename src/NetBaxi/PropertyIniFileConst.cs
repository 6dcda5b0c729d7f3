/*
 * Names the configuration keys as string constants, shared by DefaultValues and any code that
 * reads the settings. Because they are const, their text is compiled into every caller that uses
 * them. Only some of these keys have an entry in the DefaultValues table; the rest have no
 * fallback there.
 */
namespace NetBaxi
{
   /// <summary>
   /// PropertyIniFileConst
   /// </summary>
   public class PropertyIniFileConst
    {
        /// <summary>
        /// LogFilePrefix
        /// </summary>
        public const string LogFilePrefix="LogFilePrefix";
        /// <summary>
        /// LogFilePath
        /// </summary>
        public const string LogFilePath="LogFilePath";
        /// <summary>
        /// HostIpAddress
        /// </summary>
        public const string HostIpAddress="HostIpAddress";
        /// <summary>
        /// VendorInfoExtended
        /// </summary>
        public const string VendorInfoExtended="VendorInfoExtended";
        /// <summary>
        /// BaudRate
        /// </summary>
        public const string BaudRate="BaudRate";
        /// <summary>
        /// HostPort
        /// </summary>
        public const string HostPort="HostPort";
        /// <summary>
        /// TraceLevel
        /// </summary>
        public const string TraceLevel="TraceLevel";
        /// <summary>
        /// ComPort
        /// </summary>
        public const string ComPort="ComPort";
        /// <summary>
        /// DeviceString
        /// </summary>
        public const string DeviceString="DeviceString";
        /// <summary>
        /// IndicateEotTransaction
        /// </summary>
        public const string IndicateEotTransaction="IndicateEotTransaction";
        /// <summary>
        /// CutterSupport
        /// </summary>
        public const string CutterSupport="CutterSupport";
        /// <summary>
        /// PrinterWidth
        /// </summary>
        public const string PrinterWidth="PrinterWidth";
        /// <summary>
        /// DisplayWidth
        /// </summary>
        public const string DisplayWidth="DisplayWidth";
        /// <summary>
        /// PowerCycleCheck
        /// </summary>
        public const string PowerCycleCheck="PowerCycleCheck";
        /// <summary>
        /// TidSupervision
        /// </summary>
        public const string TidSupervision="TidSupervision";
        /// <summary>
        /// AutoGetCustomerInfo
        /// </summary>
        public const string AutoGetCustomerInfo="AutoGetCustomerInfo";
        /// <summary>
        /// TerminalReady
        /// </summary>
        public const string TerminalReady="TerminalReady";
        /// <summary>
        /// UseDisplayTextID
        /// </summary>
        public const string UseDisplayTextID="UseDisplayTextID";
        /// <summary>
        /// UseExtendedLocalMode
        /// </summary>
        public const string UseExtendedLocalMode="UseExtendedLocalMode";
       /// <summary>
       /// SerialDriver
       /// </summary>
        public const string SerialDriver="SerialDriver";
       /// <summary>
       /// MsgRouterOn
       /// </summary>
        public const string MsgRouterOn="MsgRouterOn";
       /// <summary>
       /// MsgRouterPort
       /// </summary>
        public const string MsgRouterPort="MsgRouterPort";
       /// <summary>
       /// MsgRouterIpAddress
       /// </summary>
        public const string MsgRouterIpAddress="MsgRouterIpAddress";
        /// <summary>
        /// These names have no XML doc summaries; each constant's text equals its name and is the key
        /// looked up in DefaultValues.
        /// </summary>
        public const string UseSplitDisplayText="UseSplitDisplayText";
        /// <summary>
        /// SocketListener defaults to "1" and SocketListenerPort to "6001" in DefaultValues.
        /// </summary>
        public const string SocketListener="SocketListener";
        public const string SocketListenerPort="SocketListenerPort";
       /// <summary>
       /// SocketListenerAddress has no entry in DefaultValues, so asking GetStringDefaultValue for
       /// it with an empty value throws KeyNotFoundException.
       /// </summary>
       public const string SocketListenerAddress="SocketListenerAddress";
        /// <summary>
        /// Use2KBuffer defaults to "1".
        /// </summary>
        public const string Use2KBuffer="Use2KBuffer";
        /// <summary>
        /// LogAutoDeleteDays defaults to "14", so GetIntDefaultValue(LogAutoDeleteDays, -1) returns
        /// 14.
        /// </summary>
        public const string LogAutoDeleteDays="LogAutoDeleteDays";
        public const string AlwaysUseTotalAmountInExtendedLM="AlwaysUseTotalAmountInExtendedLM";
        public const string ClientID="ClientID";
        /// <summary>
        /// The default for MultiInstanceConfigFile depends on the operating system found at
        /// construction time.
        /// </summary>
        public const string MultiInstanceConfigFile="MultiInstanceConfigFile";
        public const string UseMultiInstance="UseMultiInstance";
        public const string BluetoothTunnel="BluetoothTunnel";
        /// <summary>
        /// This key and the ones through LedEnabled have no entry in DefaultValues, so either
        /// getter throws KeyNotFoundException for them when the passed value is unset.
        /// </summary>
        public const string MobileInfra="MobileInfra";
        public const string BeaconServiceUUID="BeaconServiceUUID";
        public const string MerchantUrl="MerchantUrl";
        public const string PaymentUrl="PaymentUrl";
        public const string Token="Token";
        public const string MerchantId="MerchantId";
        public const string CurrencyCode="CurrencyCode";
        public const string BLESerialPort="BLESerialPort";
        public const string LedEnabled="LedEnabled";
        /// <summary>
        /// UseMultiCurrency defaults to "0" and MultiCurrencyPath to the empty string.
        /// </summary>
        public const string UseMultiCurrency="UseMultiCurrency";
        public const string MultiCurrencyPath="MultiCurrencyPath";
        public const string EnableEcrForm="EnableEcrForm";
        public const string PreventLoyaltyFromPurchase="PreventLoyaltyFromPurchase";
        public const string EcrFormLanguage="EcrFormLanguage";
        public const string PinByPass = "PinByPass";
        public const string DelegateCommunication = "DelegateCommunication";
        /// <summary>
        /// LinkControlTimeout defaults to "7", so GetIntDefaultValue(LinkControlTimeout, -1)
        /// returns 7.
        /// </summary>
        public const string LinkControlTimeout = "LinkControlTimeout";
        public const string EnableStoreBox = "EnableStoreBox";
        /// <summary>
        /// StoreBoxAPIHost and StoreBoxAuthToken both default to empty strings, so an unset value
        /// is still empty after the lookup.
        /// </summary>
        public const string StoreBoxAPIHost = "StoreBoxAPIHost";
        public const string StoreBoxAuthToken = "StoreBoxAuthToken";
        /// <summary>
        /// SplitAcquiring defaults to "0" and is the last key added in the DefaultValues
        /// constructor.
        /// </summary>
        public const string SplitAcquiring = "SplitAcquiring";
    }
}
