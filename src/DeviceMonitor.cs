using System;
using System.Collections;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Watches one serial port for removal and return. A background thread polls whether the name of
    /// port Port exists (the device file on Linux, SerialPort.GetPortNames() elsewhere) and raises
    /// DeviceRemoved when it disappears and DeviceArrived when it comes back, on the polling thread.
    /// One instance is shared by the whole process.
    /// </summary>
    internal class DeviceMonitor
    {
        private const int POLL_INTERVAL_MS = 500;
        private const int STOP_JOIN_TIMEOUT_MS = 2000;

        private static readonly DeviceMonitor _instance = new DeviceMonitor();

        private readonly object _lock = new object();
        private ManualResetEvent _stopEvent;
        private Thread _pollThread;
        private volatile int _port;
        private string _deviceString;

        /// <summary>
        /// Raised on the polling thread when the watched port comes back.
        /// </summary>
        public event DeviceArrivedEventHandler DeviceArrived;

        /// <summary>
        /// Raised on the polling thread when the watched port disappears.
        /// </summary>
        public event DeviceRemovedEventHandler DeviceRemoved;

        private DeviceMonitor()
        {
        }

        /// <summary>
        /// The one monitor of the process.
        /// </summary>
        public static DeviceMonitor Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Queue the monitor writes its log lines to; null writes none. The last user to set it wins.
        /// </summary>
        public MessageQueueNets MsgQ { get; set; }

        /// <summary>
        /// Number of the watched port (see SerialIO.GetComPortString). Changing it while monitoring
        /// makes the poller watch the new port from its present state, with no event for the change.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// True while the polling thread runs.
        /// </summary>
        public bool IsMonitoring()
        {
            lock (_lock)
            {
                return _pollThread != null && _pollThread.IsAlive;
            }
        }

        /// <summary>
        /// Starts watching port. When already monitoring, only the watched port and device string
        /// change.
        /// </summary>
        public void StartMonitoring(int port, string deviceString)
        {
            lock (_lock)
            {
                _port = port;
                _deviceString = deviceString;
                if (_pollThread != null && _pollThread.IsAlive)
                {
                    return;
                }
                // Each thread gets its own stop event, so a thread that outlives StopMonitoring's
                // join still stops.
                ManualResetEvent stopEvent = new ManualResetEvent(false);
                _stopEvent = stopEvent;
                _pollThread = new Thread(() => PollLoop(stopEvent));
                _pollThread.IsBackground = true;
                _pollThread.Name = "DeviceMonitor";
                _pollThread.Start();
            }
            Log("DeviceMonitor started on port " + SerialIO.GetComPortString(port));
        }

        /// <summary>
        /// Stops the polling thread. The monitor watches one port at a time, so port and deviceString
        /// are not compared with the watched ones.
        /// </summary>
        public void StopMonitoring(int port, string deviceString)
        {
            Thread thread;
            lock (_lock)
            {
                thread = _pollThread;
                _pollThread = null;
                if (_stopEvent != null)
                {
                    _stopEvent.Set();
                    _stopEvent = null;
                }
            }
            if (thread == null)
            {
                return;
            }
            if (thread != Thread.CurrentThread)
            {
                thread.Join(STOP_JOIN_TIMEOUT_MS);
            }
            Log("DeviceMonitor stopped");
        }

        /// <summary>
        /// Port names of the serial ports whose description contains deviceString (case-insensitive):
        /// on Windows the COM ports of Plug and Play devices whose names contain it (NetsSerialIO
        /// does no device lookup on Linux). Port names containing it are added too. Empty when
        /// deviceString is empty.
        /// Throws DeviceMonitorException when the ports cannot be listed.
        /// </summary>
        public ArrayList FindPorts(string deviceString)
        {
            ArrayList ports = new ArrayList();
            if (string.IsNullOrEmpty(deviceString))
            {
                return ports;
            }
            try
            {
                if (!Conversions.IsRunningLinux())
                {
                    FindWindowsPorts(deviceString, ports);
                }
                foreach (string name in SerialPort.GetPortNames())
                {
                    AddIfContains(ports, name, name, deviceString);
                }
            }
            catch (Exception e)
            {
                throw new DeviceMonitorException("Could not list serial ports for " + deviceString, e);
            }
            return ports;
        }

        private static void FindWindowsPorts(string deviceString, ArrayList ports)
        {
            // Names look like "USB Serial Device (COM3)".
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    string name = device["Name"] as string;
                    if (name == null)
                    {
                        continue;
                    }
                    int start = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                    int end = name.IndexOf(')', start + 1);
                    if (start >= 0 && end > start)
                    {
                        AddIfContains(ports, name.Substring(start + 1, end - start - 1), name, deviceString);
                    }
                }
            }
        }

        private static void AddIfContains(ArrayList ports, string portName, string description, string deviceString)
        {
            if (description.IndexOf(deviceString, StringComparison.OrdinalIgnoreCase) >= 0 && !ports.Contains(portName))
            {
                ports.Add(portName);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int access(string path, int mode);

        private static bool PortExists(string portName)
        {
            if (Conversions.IsRunningLinux())
            {
                // Mono's File.Exists is true for a link whose device has gone (a pseudo-terminal
                // link left by a killed socat); access() follows the link.
                try
                {
                    return File.Exists(portName) && access(portName, 0) == 0;
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    return File.Exists(portName);
                }
            }
            foreach (string name in SerialPort.GetPortNames())
            {
                if (string.Equals(name, portName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private void PollLoop(ManualResetEvent stopEvent)
        {
            int watchedPort = _port;
            string portName = SerialIO.GetComPortString(watchedPort);
            bool present = PortExists(portName);

            while (!stopEvent.WaitOne(POLL_INTERVAL_MS))
            {
                try
                {
                    if (_port != watchedPort)
                    {
                        watchedPort = _port;
                        portName = SerialIO.GetComPortString(watchedPort);
                        present = PortExists(portName);
                        continue;
                    }

                    bool nowPresent = PortExists(portName);
                    if (nowPresent == present)
                    {
                        continue;
                    }
                    present = nowPresent;
                    if (present)
                    {
                        DeviceArrivedEventHandler arrived = DeviceArrived;
                        if (arrived != null)
                        {
                            arrived(this, new DeviceArrivedEventArgs(portName, watchedPort));
                        }
                    }
                    else
                    {
                        DeviceRemovedEventHandler removed = DeviceRemoved;
                        if (removed != null)
                        {
                            removed(this, new DeviceRemovedEventArgs(portName));
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing check or handler must not end the monitoring.
                    Log("DeviceMonitor poll failed: " + e.ToString());
                }
            }
            stopEvent.Close();
        }

        private void Log(string text)
        {
            MessageQueueNets q = MsgQ;
            if (q != null)
            {
                q.Send(new LogCommand(text), false);
            }
        }
    }

    /// <summary>
    /// Raised by DeviceMonitor.FindPorts when the serial ports cannot be listed.
    /// </summary>
    internal class DeviceMonitorException : Exception
    {
        public DeviceMonitorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A watched serial port has come back.
    /// </summary>
    internal class DeviceArrivedEventArgs : EventArgs
    {
        public DeviceArrivedEventArgs(string portName, int portNum)
        {
            PortName = portName;
            PortNum = portNum;
        }

        /// <summary>
        /// Port name, e.g. "COM3" or "/dev/ttyS2".
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// Port number, as SerialIO.GetPortNumFromPortString gives for PortName.
        /// </summary>
        public int PortNum { get; private set; }
    }

    /// <summary>
    /// A watched serial port has disappeared.
    /// </summary>
    internal class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(string portName)
        {
            PortName = portName;
        }

        /// <summary>
        /// Port name, e.g. "COM3" or "/dev/ttyS2".
        /// </summary>
        public string PortName { get; private set; }
    }
}
