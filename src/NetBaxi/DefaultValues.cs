/*
 * Holds a fixed table of fallback settings, keyed by the PropertyIniFileConst names, and returns a
 * fallback only when the caller's value is marked as unset. The constructor fills the table once,
 * using Conversions.IsRunningLinux to pick the log and multi-instance paths; after that the two
 * getters only read it. A string counts as unset when it is empty, and an integer when it is -1;
 * any other value comes back unchanged. Every default is stored as text, so the integer getter
 * parses it on each call.
 */
using System;
using System.Collections.Generic;
using FENSAREX.BAXI;
using System.IO;
using System.Reflection;

namespace NetBaxi
{
   /// <summary>
   /// Each instance builds and owns its own table; nothing here is static or shared between
   /// instances.
   /// </summary>
   public class DefaultValues
    {
       /// <summary>
       /// Values are always strings, even for numeric flags. Dictionary.Add throws on a duplicate
       /// key, so each setting can be added only once in the constructor.
       /// </summary>
       private Dictionary<string, string> _defaultValues = new Dictionary<string, string>();
       public DefaultValues()
       {
           _defaultValues.Add(PropertyIniFileConst.LogFilePrefix, "baxilog");
           if (Conversions.IsRunningLinux())
           {
               // On Linux the log folder sits beside the entry assembly and ends with a slash. For
               // example, an entry assembly in /opt/app gives "/opt/app/logfiles/", while the
               // Windows path has no trailing separator.
               _defaultValues.Add(PropertyIniFileConst.LogFilePath, Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/logfiles/");
           }
           else
           {
               _defaultValues.Add(PropertyIniFileConst.LogFilePath, "C:\\baxi\\logfiles");
           }
           _defaultValues.Add(PropertyIniFileConst.TraceLevel, "3");
           _defaultValues.Add(PropertyIniFileConst.LogAutoDeleteDays, "14");
           _defaultValues.Add(PropertyIniFileConst.SerialDriver, "Nets");
           _defaultValues.Add(PropertyIniFileConst.BaudRate, "57600");
           _defaultValues.Add(PropertyIniFileConst.ComPort, "1");
           _defaultValues.Add(PropertyIniFileConst.DeviceString, "SAGEM Telium");
           _defaultValues.Add(PropertyIniFileConst.PowerCycleCheck, "0");
           _defaultValues.Add(PropertyIniFileConst.TidSupervision, "0");
           _defaultValues.Add(PropertyIniFileConst.HostPort, "9670");
           _defaultValues.Add(PropertyIniFileConst.HostIpAddress, "203.0.113.10");
           _defaultValues.Add(PropertyIniFileConst.MsgRouterOn, "0");
           _defaultValues.Add(PropertyIniFileConst.MsgRouterIpAddress, "127.0.0.1");
           _defaultValues.Add(PropertyIniFileConst.MsgRouterPort, "6000");
           _defaultValues.Add(PropertyIniFileConst.VendorInfoExtended, ";;;;");
           _defaultValues.Add(PropertyIniFileConst.CutterSupport, "1");
           _defaultValues.Add(PropertyIniFileConst.PrinterWidth, "24");
           _defaultValues.Add(PropertyIniFileConst.DisplayWidth, "20");
           _defaultValues.Add(PropertyIniFileConst.IndicateEotTransaction, "1");
           _defaultValues.Add(PropertyIniFileConst.AutoGetCustomerInfo, "0");
           _defaultValues.Add(PropertyIniFileConst.TerminalReady, "1");
           _defaultValues.Add(PropertyIniFileConst.UseDisplayTextID, "1");
           _defaultValues.Add(PropertyIniFileConst.UseExtendedLocalMode, "1");
           _defaultValues.Add(PropertyIniFileConst.UseSplitDisplayText, "0");
           _defaultValues.Add(PropertyIniFileConst.Use2KBuffer, "1");
           _defaultValues.Add(PropertyIniFileConst.BluetoothTunnel, "0");
           _defaultValues.Add(PropertyIniFileConst.SocketListener, "1");
           _defaultValues.Add(PropertyIniFileConst.SocketListenerPort, "6001");
           _defaultValues.Add(PropertyIniFileConst.AlwaysUseTotalAmountInExtendedLM, "0");
           _defaultValues.Add(PropertyIniFileConst.PreventLoyaltyFromPurchase, "0");
           _defaultValues.Add(PropertyIniFileConst.DelegateCommunication, "0");
           _defaultValues.Add(PropertyIniFileConst.UseMultiInstance, "0");
           if (Conversions.IsRunningLinux())
           {
               // This uses the executing assembly (the one containing this class), not the entry
               // assembly used for the log path. The two Linux defaults can therefore point into
               // different directories when this library is loaded from elsewhere.
               _defaultValues.Add(PropertyIniFileConst.MultiInstanceConfigFile, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/baxi/multi/multi.config");
           }
           else
           {
               _defaultValues.Add(PropertyIniFileConst.MultiInstanceConfigFile, "C:\\baxi\\multi\\multi.config");
           }
           _defaultValues.Add(PropertyIniFileConst.ClientID, "ECR1");
           _defaultValues.Add(PropertyIniFileConst.UseMultiCurrency, "0");
           // An empty default means that a caller passing "" for this key gets "" back from
           // GetStringDefaultValue.
           _defaultValues.Add(PropertyIniFileConst.MultiCurrencyPath, "");
           _defaultValues.Add(PropertyIniFileConst.EnableEcrForm, "0");
           _defaultValues.Add(PropertyIniFileConst.EcrFormLanguage, "EN");
           _defaultValues.Add(PropertyIniFileConst.PinByPass, "0");
           _defaultValues.Add(PropertyIniFileConst.LinkControlTimeout, "7");
           _defaultValues.Add(PropertyIniFileConst.EnableStoreBox, "0");
           _defaultValues.Add(PropertyIniFileConst.StoreBoxAPIHost, "");
           _defaultValues.Add(PropertyIniFileConst.StoreBoxAuthToken, "");
           _defaultValues.Add(PropertyIniFileConst.SplitAcquiring, "0");
       }
       /// <summary>
       /// Returns the table entry only when currentValue is exactly the empty string; null is not
       /// treated as unset and is returned as is. A key with no entry throws KeyNotFoundException,
       /// but only when a fallback is actually needed.
       /// </summary>
       public string GetStringDefaultValue(string valueName, string currentValue)
       {
           if (currentValue == "")
           {
               return _defaultValues[valueName];
           }
           return currentValue;
       }
       /// <summary>
       /// Only -1 means unset. For example, GetIntDefaultValue(BaudRate, -1) parses "57600" and
       /// returns 57600, while 0 and other negatives are passed through. Asking for a key whose
       /// default is not numeric, such as SerialDriver's "Nets", throws FormatException from
       /// Int32.Parse.
       /// </summary>
       public int GetIntDefaultValue(string valueName, int currentValue)
       {
           if (currentValue == -1)
           {
               return Int32.Parse(_defaultValues[valueName]);
           }
           return currentValue;
       }
    }
}
