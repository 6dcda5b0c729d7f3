/*
 * Defines a fixed set of string keys and nothing else: each member is a public const whose value
 * is the same text as its identifier, so callers refer to a key by a compiler-checked name rather
 * than repeating the literal. The class holds no state and has no methods. Because C# copies const
 * values into every assembly that uses them at compile time, a changed value takes effect in
 * another assembly only once that assembly is rebuilt.
 */
using System;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// The class is public and not static, so it can be instantiated, but an instance carries
    /// nothing; members are reached through the type name, as in PropertyIniFileConst.BaudRate.
    /// </summary>
    public class PropertyIniFileConst
    {
        /// <summary>
        /// Code that uses these keys gets the string value, not the identifier, so renaming an
        /// identifier alone keeps the key text, while editing a value changes which key callers ask
        /// for.
        /// </summary>
        public const String LogFilePrefix = "LogFilePrefix";
        public const String LogFilePath = "LogFilePath";
        public const String HostIpAddress = "HostIpAddress";
        public const String VendorInfoExtended = "VendorInfoExtended";
        public const String BaudRate = "BaudRate";
        public const String HostPort = "HostPort";
        public const String TraceLevel = "TraceLevel";
        public const String ComPort = "ComPort";
        public const String DeviceString = "DeviceString";
        public const String IndicateEotTransaction = "IndicateEotTransaction";
        public const String CutterSupport = "CutterSupport";
        public const String PrinterWidth = "PrinterWidth";
        public const String DisplayWidth = "DisplayWidth";
        public const String PowerCycleCheck = "PowerCycleCheck";
        public const String TidSupervision = "TidSupervision";
        public const String AutoGetCustomerInfo = "AutoGetCustomerInfo";
        public const String TerminalReady = "TerminalReady";
        public const String UseDisplayTextID = "UseDisplayTextID";
        public const String UseExtendedLocalMode = "UseExtendedLocalMode";
        public const String SerialDriver = "SerialDriver";
        public const String MsgRouterOn = "MsgRouterOn";
        public const String MsgRouterPort = "MsgRouterPort";
        public const String MsgRouterIpAddress = "MsgRouterIpAddress";
        public const String UseSplitDisplayText = "UseSplitDisplayText";
        public const String SocketListener = "SocketListener";
        public const String SocketListenerPort = "SocketListenerPort";
        public const String SocketListenerAddress = "SocketListenerAddress";
        public const String BufferSize = "BufferSize";
        public const String LogAutoDeleteDays = "LogAutoDeleteDays";
        public const String AlwaysUseTotalAmountInExtendedLM = "AlwaysUseTotalAmountInExtendedLM";
        public const String ClientID = "ClientID";
        public const String MultiInstanceConfigFile = "MultiInstanceConfigFile";
        public const String UseMultiInstance = "UseMultiInstance";
        public const String BluetoothTunnel = "BluetoothTunnel";
        public const String MobileInfra = "MobileInfra";
        public const String BeaconServiceUUID = "BeaconServiceUUID";
        public const String MerchantUrl = "MerchantUrl";
        public const String PaymentUrl = "PaymentUrl";
        public const String Token = "Token";
        public const String MerchantId = "MerchantId";
        public const String CurrencyCode = "CurrencyCode";
        public const String BLESerialPort = "BLESerialPort";
        public const String LedEnabled = "LedEnabled";
        public const String UseMultiCurrency = "UseMultiCurrency";
        public const String MultiCurrencyPath = "MultiCurrencyPath";
        public const String EnableEcrForm = "EnableEcrForm";
        public const String PreventLoyaltyFromPurchase = "PreventLoyaltyFromPurchase";
        public const String EcrFormLanguage = "EcrFormLanguage";
        public const String PinByPass = "PinByPass";
        public const String DelegateCommunication = "DelegateCommunication";
        public const String LinkControlTimeout = "LinkControlTimeout";
        /// <summary>
        /// A new key follows the same pattern: the value spells its identifier exactly, capitals
        /// included, as every member above does.
        /// </summary>
        public const String SplitAcquiring = "SplitAcquiring";
    }
}
