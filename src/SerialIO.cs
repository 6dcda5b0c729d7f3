using System;
using System.Globalization;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Maps serial port numbers to port names and back: "/dev/ttyS{n-1}" on Linux, "COM{n}"
    /// elsewhere.
    /// </summary>
    internal static class SerialIO
    {
        private const string LINUX_PORT_PREFIX = "/dev/ttyS";
        private const string WINDOWS_PORT_PREFIX = "COM";

        /// <summary>
        /// Port name of port number port (1-based): "/dev/ttyS0" or "COM1" for 1.
        /// </summary>
        internal static string GetComPortString(int port)
        {
            if (Conversions.IsRunningLinux())
            {
                return LINUX_PORT_PREFIX + (port - 1);
            }
            return WINDOWS_PORT_PREFIX + port;
        }

        /// <summary>
        /// Port number of a name made by GetComPortString, whichever platform made it; -1 when the
        /// name is of another form (e.g. "/dev/ttyUSB0").
        /// </summary>
        internal static int GetPortNumFromPortString(string portName)
        {
            int portNum;
            if (string.IsNullOrEmpty(portName))
            {
                return -1;
            }
            if (portName.StartsWith(LINUX_PORT_PREFIX, StringComparison.Ordinal))
            {
                if (int.TryParse(portName.Substring(LINUX_PORT_PREFIX.Length), NumberStyles.None, CultureInfo.InvariantCulture, out portNum) && portNum >= 0)
                {
                    return portNum + 1;
                }
                return -1;
            }

            // Windows also writes high ports as \\.\COM10.
            string name = portName.StartsWith(@"\\.\", StringComparison.Ordinal) ? portName.Substring(4) : portName;
            if (name.StartsWith(WINDOWS_PORT_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(name.Substring(WINDOWS_PORT_PREFIX.Length), NumberStyles.None, CultureInfo.InvariantCulture, out portNum) && portNum > 0)
                {
                    return portNum;
                }
            }
            return -1;
        }
    }
}
