using System;
using System.Text;
using Newtonsoft.Json;
using JH.CommBase;
using System.Collections;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Serial-port implementation of TerminalIO. Received bytes go to the low-level queue, and log
    /// and device events go to the controller queue.
    /// </summary>
    internal class NetsSerialIO : TerminalIO
    {
        private MessageQueueNets _QODFS13Controller;
        private MessageQueueNets _QODFS13LowLevel;
        private NetsCommBase _commBase;
        private DataReceived _msg;
        private DeviceMonitor _devMon;
        private int _port;
        private int _baud;
        private string _deviceString;
        private bool _isPortOpen;
        private int bufferSize;
        //***********************************************************************************
        // Function:    public NetsSerialIO(MessageQueueNets qoDFS13Controller,                                  
        //                                  MessageQueueNets qoDFS13LowLevel,
        //                                  int bufferSize)                                  
        //   3/11/09
        //       This function initializes NetsSerialIO.
        // Input:   MessageQueue  qoDFS13Controller - MessageQueue of the high level object.
        //          MessageQueue  qoDFS13LowLevel   - MessageQueue of the low level object.
        //          int           bufferSize        - size of the buffer to allocate on the PC.
        //***********************************************************************************
        public NetsSerialIO(MessageQueueNets qoDFS13Controller, MessageQueueNets qoDFS13LowLevel, int bufferSize)
        {
            this.bufferSize = bufferSize;
            _QODFS13Controller = qoDFS13Controller;
            _QODFS13LowLevel = qoDFS13LowLevel;

            // DeviceMonitor.Instance is shared. Setting MsgQ here replaces any queue set by
            // another user of the monitor.
            _devMon = DeviceMonitor.Instance;
            _devMon.MsgQ = _QODFS13Controller;                          // let DeviceMonitor post messages
            // The monitor's events are subscribed by a successful Open and dropped by a user
            // Close, so a closed or never opened instance does not react to a later session's port.
            _commBase = new NetsCommBase(SerialIO.GetComPortString(1), _baud,_QODFS13Controller);
        }

        private void devMon_DeviceRemoved(object sender, DeviceRemovedEventArgs e)
        {
            //Log or examine removed port
            // A reader that has not failed yet (it normally fails first, on the hang-up) is
            // stopped by this Close without reporting, so the closed port is reported here.
            bool unreported = _isPortOpen && _commBase.Online;
            Close(false);
            var msg = new LogCommand("SerialIO.DeviceRemoved Port " + e.PortName + " removed, closing port.");
            _QODFS13Controller.Send(msg, false);
            if (unreported)
            {
                _QODFS13Controller.Send(new ControlCommand(ControlCommand.enCommand.COMPORT_IS_CLOSED, Message.UsrMsgType.ERROR), false);
            }
        }
        
        private void devMon_DeviceArrived(object sender, DeviceArrivedEventArgs e)
        {
            // The arrival event's port name replaces the configured port before reopening.
            _commBase.Settings.port = e.PortName;
            var msg = new LogCommand("SerialIO.DeviceArrived Port " + e.PortName + " arrived, opening port.");
            _QODFS13Controller.Send(msg, false);
            try
            {
                _commBase.Open(bufferSize);
                _commBase.OnRxData -= new NetsCommBase.RxDataEventHandler(_commBase_OnRxData);
                _commBase.OnRxData += new NetsCommBase.RxDataEventHandler(_commBase_OnRxData);
                _isPortOpen = true;
            }
            catch (CommPortException ex)
            {
                var logMsg = new LogCommand("SerialIO.DeviceArrived Port " + e.PortName + " failed to open port."+ex.ToString() );
                _QODFS13Controller.Send(logMsg, false);
                
            }
            finally
            {
                // This runs whether or not the open succeeded, so the monitor tracks the arrived
                // port number even after a failed open.
                _devMon.Port = e.PortNum;
            }
        }

        //***********************************************************************************
        // Function:    ~NetsSerialIO()
        //   3/11/09
        //       This function is the destructor for NetsSerialIO.
        // Input:   none. 
        //***********************************************************************************
        ~NetsSerialIO()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) with default value: FALSE.
            Dispose(false);
        }

        // This Dispose method will release all managed and unmanaged resources
        // when called manually.
        protected virtual void Dispose(bool disposing)
        {
            // If true, this method called manually, so clean up managed resources.
            if (disposing)
            {
                // Only an explicit Dispose closes the port and stops monitoring. The finalizer
                // path leaves the port alone.
                Close(true);
            }
            // Release all unmanaged resources belonging to this object here.
            DetachFromMonitor();
        }

        private void DetachFromMonitor()
        {
            _devMon.DeviceArrived -= new DeviceArrivedEventHandler(devMon_DeviceArrived);
            _devMon.DeviceRemoved -= new DeviceRemovedEventHandler(devMon_DeviceRemoved);
        }

        // This Dispose method will clean up both managed and unmanaged.
        public override void Dispose()
        {
            // Calling Dispose(true) to clean up both managed
            // and unmanaged resources.
            Dispose(true);
            // Take this object off the finalization queue and prevent
            // finalization code from executing a second time. This will
            // override the finalizer above.
            GC.SuppressFinalize(this);
        }

        //***********************************************************************************
        // Function:    IsOpen()
        //   3/11/09
        //       This function determines if port is open.
        // Output:  ret - true, if the port is open, false otherwise.
        //***********************************************************************************
        internal override bool IsOpen()
        {
            // Open and a reopen on device arrival set this flag; Close, also on device removal,
            // clears it.
            return _isPortOpen;
        }

        //***********************************************************************************
        // Function:    Connect()
        //   3/11/09
        //       This function determines if there is a device connected
        //       to any port on the PC.
        // Output:  ret - true, if there is a device connected, false otherwise.
        //***********************************************************************************
        internal override bool Connect()
        {
            return true;            // hardware detection handled internally in CommBase
        }

        //***********************************************************************************
        // Function:    Disconnect()
        //   3/11/09
        //       This function disconnects the connection with the port.
        // Output:  ret - true if it successfully disconnected.
        //***********************************************************************************
        internal override bool Disconnect()
        {
            return true;            // handled internally in CommBase
        }

        //***********************************************************************************
        // Function:    Open(int port,
        //                   int baud,
        //                   string deviceString)
        //   3/11/09
        //       This function opens the port and starts a monitoring device arrival and 
        //       removals.
        // Input:           port        - the COM number that the device is attached to. If
        //                                this number is 0, try the plugin specified by the deviceString.
        //                  baud        - the baud rate to communicate with.
        //                  deviceString- the name of the device to find on the PC.
        //***********************************************************************************
        internal override bool Open(int port, int baud, string deviceString)
        {
            bool ret = true;
            int LocPort = -1;

            _port = port;
            _baud = baud;
            _deviceString = deviceString;
            _commBase.Settings.baudRate = baud;

            // Port 0 means the COM port is chosen by searching for deviceString.
            if (_port == 0)             // search for a matching COM port from deviceString
            {
                ret = FindPort(deviceString, out LocPort);
            }
            else if (_commBase.IsPortAvailable(SerialIO.GetComPortString(_port)) == CommBase.PortStatus.available) // desired port available
            {
                LocPort = _port;
            }
            else    // port specified not available, search for other
            {
                // With no deviceString there is nothing to search for. LocPort stays -1, the
                // open block below is skipped and Open fails.
                ret = false;
                if (!string.IsNullOrEmpty(deviceString))
                {
                    ret = FindPort(deviceString, out LocPort);
                }
            }
            if (LocPort != -1)          // found port available, open it
            {
                _commBase.Settings.port = SerialIO.GetComPortString(LocPort);
                try
                {
                    ret = _commBase.Open(bufferSize);
                }
                catch (CommPortException ex)
                {
                    LogCommand msg = new LogCommand("NetsSerialIO.Open Port=" + _commBase.Settings.port + " failed With error= " + ex.ToString());
                    _QODFS13Controller.Send(msg, false);
                    ret = false;
                }

                if (ret)
                {
                    // start monitoring for port removal
                    DetachFromMonitor();
                    _devMon.DeviceArrived += new DeviceArrivedEventHandler(devMon_DeviceArrived);
                    _devMon.DeviceRemoved += new DeviceRemovedEventHandler(devMon_DeviceRemoved);
                    if (_devMon.IsMonitoring() == false)
                    {
                        _devMon.StartMonitoring(LocPort, _deviceString);
                    }
                    // The receive handler is attached only after a successful open, so no data is
                    // posted from a port that failed to open.
                    _commBase.OnRxData += new NetsCommBase.RxDataEventHandler(_commBase_OnRxData);
                    _isPortOpen = true;
                }
            }

            return ret;
        }

        private bool FindPort(string deviceString, out int port)
        {

            bool bFound = false;
            ArrayList portsFound = new ArrayList();
            port = -1;                      // COM port found
            // Device lookup is not done on Linux. The port stays -1 and nothing is found.
            if (Conversions.IsRunningLinux()) return false;
            try
            {
                portsFound = _devMon.FindPorts(deviceString);
            }

            catch (DeviceMonitorException e)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Could not find device {0}, error message: {1}" ,
                    _deviceString,e.ToString());
                _QODFS13Controller.Send(new LogCommand(sb.ToString()), false);

                return false;
            }

            // The first port that parses to a positive number and is available wins, in the order
            // FindPorts returned them.
            foreach (string portFound in portsFound )
            {
                int portNum = SerialIO.GetPortNumFromPortString(portFound);

                if (portNum > 0)
                {
                    if (_commBase.IsPortAvailable(portFound) != CommBase.PortStatus.available)
                    {
                        continue ; // port already used. Go to next available port.
                    }

                    // The monitor is told which port was chosen so later arrival and removal
                    // events refer to it.
                    _devMon.Port = portNum;
                    port = portNum;
                    bFound = true;
                    break ;
                }
                else
                {
                    bFound = false;
                }
            }

            return bFound;

        }

        //***********************************************************************************
        // Function:    _commBase_OnRxData(byte[] buf)
        //   3/11/09
        //       This function is called when the port receives data passing up the data 
        //       in buf in the message DataReceived.
        // Input:   buf     - Date received on the port.
        // Output:  none
        //***********************************************************************************
        private void _commBase_OnRxData(byte[] buf)
        {
            // A new message is built per receive. buf is assigned by reference, not copied into
            // it.
            _msg = new DataReceived(Message.Type.DATA);
            _msg.data = buf;
            _QODFS13LowLevel.Send(_msg, false);                    // post the message to the low level
        }

        //***********************************************************************************
        // Function:    Close(bool bUserClose)
        //   3/11/09
        //       This function closes the port connection, and stop
        //       the device monitoring.
        // Input:   bUserClose  - does closing not due to an error.
        // Output:  none
        //***********************************************************************************
        internal override bool Close(bool bUserClose)
        {
            _commBase.Close();
            // Removing a new delegate instance matches by target and method, so one earlier
            // subscription of this handler is removed.
            _commBase.OnRxData -= new NetsCommBase.RxDataEventHandler(_commBase_OnRxData);
            _isPortOpen = false;

            // Device removal calls Close(false), so monitoring keeps running and can report the
            // device when it is plugged back in. Only a user close stops it.
            if (bUserClose)
            {
                DetachFromMonitor();
                _devMon.StopMonitoring(_port, _deviceString);
            }
            return true;
        }

        //***********************************************************************************
        // Function:    SendMessage(byte[] buf,
        //                          int length)
        //   3/11/09
        //       This function writes buf, which is a byte array containg data to write.
        // Input:   buf     - byte array to write.
        //          length  - length of the data in buf.
        // Output:  ret     - true if it successfully writes the entire buf.
        //***********************************************************************************
        internal override bool SendMessage(byte[] buf, int length)
        {
            bool ret = true;
            byte[] copyBuf = new byte[length];
            

            // copyBuf always has exactly length bytes. If length is larger than buf, the tail
            // stays zero (length 8 with a 5-byte buf sends 5 data bytes then 3 zeros); if smaller,
            // buf is truncated. A negative length throws before anything is sent.
            Array.Copy(buf, copyBuf, Math.Min(length, buf.Length));
            try
            {
                _commBase.SendBuf(copyBuf);
            }
            catch (CommPortException)
            {
                ret = false;
            }

            return ret;
        }

    }
}
