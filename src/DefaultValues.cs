/*
 * Provides a lazily created singleton table of configuration defaults, keyed by setting name and
 * holding string values even for numbers. Instance builds the table under a lock on first use. The
 * constructor chooses OS-dependent log and multi-instance config paths through
 * Conversions.IsRunningLinux. Callers pass their current value and get the default back only when
 * that value is the sentinel: "" for strings or -1 for ints.
 */
using System.Collections.Generic;
using System.Reflection;

namespace FENSAREX.BAXI
{
    public class DefaultValues
    {
        /// <summary>
        /// Created on the first Instance access and never reset or replaced afterwards.
        /// </summary>
        private static DefaultValues _instance;
        private readonly Dictionary<string, string> _defaultValues = new Dictionary<string, string>();
        private static readonly object Padlock = new object();

        public static DefaultValues Instance
        {
            get
            {
                // The lock covers both the null check and the creation, so concurrent first
                // callers share one instance; every later access still takes the lock.
                lock (Padlock)
                {
                    return _instance ?? (_instance = new DefaultValues());
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so adding the same setting
        /// name twice makes the first Instance access fail.
        /// </summary>
        private DefaultValues()
        {
            _defaultValues.Add("LogFilePrefix", "baxilog");
            if (Conversions.IsRunningLinux())
            {
                _defaultValues.Add("LogFilePath", "/var/log/baxi.agent/logfiles/");
            }
            else
            {
                _defaultValues.Add("LogFilePath", "C:\\baxi\\logfiles");
            }

            _defaultValues.Add("TraceLevel", "3");
            _defaultValues.Add("LogAutoDeleteDays", "14");

            _defaultValues.Add("SerialDriver", "Nets");
            _defaultValues.Add("BaudRate", "57600");
            _defaultValues.Add("ComPort", "1");
            _defaultValues.Add("DeviceString", "SAGEM Telium");
            _defaultValues.Add("PowerCycleCheck", "0");
            _defaultValues.Add("TidSupervision", "0");

            _defaultValues.Add("HostPort", "9670");
            _defaultValues.Add("HostIpAddress", "203.0.113.10");

            _defaultValues.Add("MsgRouterOn", "0");
            _defaultValues.Add("MsgRouterIpAddress", "127.0.0.1");
            _defaultValues.Add("MsgRouterPort", "6000");

            _defaultValues.Add("VendorInfoExtended", ";;;;");
            _defaultValues.Add("CutterSupport", "1");
            _defaultValues.Add("PrinterWidth", "38");
            _defaultValues.Add("DisplayWidth", "20");
            _defaultValues.Add("IndicateEotTransaction", "1");
            _defaultValues.Add("AutoGetCustomerInfo", "0");
            _defaultValues.Add("TerminalReady", "1");

            _defaultValues.Add("UseDisplayTextID", "1");
            _defaultValues.Add("UseExtendedLocalMode", "1");
            _defaultValues.Add("UseSplitDisplayText", "0");

            _defaultValues.Add("BufferSize", "3");

            _defaultValues.Add("BluetoothTunnel", "0");
            _defaultValues.Add("SocketListener", "1");
            _defaultValues.Add("SocketListenerPort", "6001");

            _defaultValues.Add("AlwaysUseTotalAmountInExtendedLM", "0");
            _defaultValues.Add("PreventLoyaltyFromPurchase", "0");
            _defaultValues.Add("DelegateCommunication", "0");
            _defaultValues.Add("UseMultiInstance", "0");
            if (Conversions.IsRunningLinux())
            {
                // On Linux the multi-instance file is placed relative to the directory of the
                // executing assembly; with the assembly in /opt/app the path is
                // /opt/app/baxi/multi/multi.config.
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                _defaultValues.Add("MultiInstanceConfigFile", path + "/baxi/multi/multi.config");
            }
            else
            {
                _defaultValues.Add("MultiInstanceConfigFile", "C:\\baxi\\multi\\multi.config");
            }

            _defaultValues.Add("ClientID", "ECR1");

            _defaultValues.Add("UseMultiCurrency", "0");
            // Its default is itself "", so a caller passing "" to GetStringDefaultValue gets ""
            // back.
            _defaultValues.Add("MultiCurrencyPath", "");

            _defaultValues.Add("EnableEcrForm", "0");
            _defaultValues.Add("EcrFormLanguage", "EN");

            _defaultValues.Add("PinByPass", "0");

            _defaultValues.Add("LinkControlTimeout", "7");

            _defaultValues.Add("SplitAcquiring", "0");
        }

        /// <summary>
        /// Only an exact "" selects the default, so null is returned unchanged. An unknown
        /// valueName throws KeyNotFoundException, and only when the fallback is actually needed.
        /// </summary>
        public string GetStringDefaultValue(string valueName, string currentValue)
        {
            return (currentValue == "") ? _defaultValues[valueName] : currentValue;
        }

        /// <summary>
        /// Only -1 selects the default; for example ("BaudRate", -1) returns 57600, while 0 or any
        /// other value is returned as is. int.Parse throws FormatException if the named default is
        /// not numeric, such as "LogFilePrefix".
        /// </summary>
        public int GetIntDefaultValue(string valueName, int currentValue)
        {
            return (currentValue == -1) ? int.Parse(_defaultValues[valueName]) : currentValue;
        }

        /// <summary>
        /// Looks the name up unconditionally and throws KeyNotFoundException for a name that is not
        /// in the table.
        /// </summary>
        public string GetStringDefaultValue(string valueName)
        {
            return _defaultValues[valueName];
        }
    }
}
