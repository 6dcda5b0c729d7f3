/*
 * Wraps a System.IO.Ports serial port. Open configures and opens the port, then starts a
 * self-restarting asynchronous read loop that hands each non-empty chunk of received bytes to the
 * callback passed to Open. SendMessage and Write send bytes or text and report failure as false
 * instead of throwing. IsOpen, SendMessage and Write use the port created by Open, so a successful
 * Open must come first. BLEEvent is a small holder that pairs an event kind with optional text.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace FENSAREX.BAXI
{
    class BLEEvent
    {
        public enum EventType
        {
            SUCCESS, ERROR, COMMAND_ERROR, DATA, COMMAND_TIMEOUT
        }

        public EventType eventType { get; set; }
        public string eventData { get; set; }

        /// <summary>
        /// eventData stays null when this one-argument constructor is used.
        /// </summary>
        public BLEEvent(EventType eventType)
        {
            this.eventType = eventType;
        }

        public BLEEvent(EventType eventType, String received)
        {
            this.eventType = eventType;
            this.eventData = received;
        }
    }
    class BLESerialIO
    {
        private SerialPort _serialPort;
        private DataReceivedCallback _dataReceivedClb;
        private int readTimeoutSerialPort = 50;

        /// <summary>
        /// Returns true only when the port opened and the first read was started. Any exception
        /// during setup is logged and yields false. Calling Open again closes the earlier port
        /// first.
        /// </summary>
        public bool Open(String deviceString, DataReceivedCallback clb)
        {
            bool res = false;

            if (_serialPort != null)
            {
                _serialPort.Close();
                _serialPort = null;
            }

            _serialPort = new SerialPort(deviceString);
            // The port is set to 9600 baud, 8 data bits, no parity, one stop bit and no flow
            // control. A write that cannot finish within 4000 ms throws TimeoutException, which
            // the send methods turn into false.
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;
            _serialPort.WriteTimeout = 4000;
            _serialPort.ReadTimeout = 0;
            _serialPort.NewLine = "\n";
            try
            {
                _serialPort.Open();
                _serialPort.PinChanged += new SerialPinChangedEventHandler(SerialPinChangedHandler);
                _serialPort.ErrorReceived += _serialPort_ErrorReceived;
                _serialPort.DtrEnable = true;
                _serialPort.RtsEnable = true;
                // Add asynchronous reading
                _serialPort.BaseStream.ReadTimeout = 4000;
                // One 1024-byte buffer serves every read. Reusing it works because the next
                // BeginRead starts only after the previous callback has copied out its bytes.
                byte[] buffer = new byte[1024];
                SerialPort port = _serialPort;  // the loop reads only the port opened here
                Action kickoffRead = null;  // null on first line is ok here
                kickoffRead = delegate
                {
                    if (port.IsOpen)
                    {
                        port.BaseStream.BeginRead(buffer, 0, buffer.Length, delegate (IAsyncResult ar)
                        {
                            try
                            {
                                int actualLength = port.BaseStream.EndRead(ar);
                                // Exactly actualLength bytes are copied, so the callback gets an
                                // array of the right size; for example, 12 bytes received gives a
                                // 12-byte array, not 1024.
                                byte[] received = new byte[actualLength];
                                Buffer.BlockCopy(buffer, 0, received, 0, actualLength);
                                if (received.Length != 0)
                                {
                                    _dataReceivedClb(received);
                                }
                            }
                            catch (Exception e) {
                                // A failed EndRead is logged and the loop still re-arms; only the
                                // IsOpen check in kickoffRead stops it.
                                Console.WriteLine("Action kickoffRead failed: " + e.ToString());
                            }
                            kickoffRead(); // don't forget to restart the read
                        }, null);
                    }
                };
                // clb is stored before the first read starts, so data arriving right away reaches it.
                _dataReceivedClb = clb;
                kickoffRead();

                res = true;
            }
            catch (Exception ex)
            {
                System.Console.Out.WriteLine(ex.ToString());
            }
            return res;
        }

        private void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Console.WriteLine("serialPort errorReceived " + e.ToString());
        }

        /// <summary>
        /// Dereferences the port created by Open, so it needs a prior Open call.
        /// </summary>
        public bool IsOpen() {
            return _serialPort.IsOpen;
        }

        /// <summary>
        /// An IOException while closing is swallowed. The result is true in every case, including
        /// when no port was ever opened.
        /// </summary>
        public bool Close()
        {
            if (_serialPort != null)
            {
                try
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                }
                catch (System.IO.IOException)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Writes length bytes from offset 0. A length larger than buf, or a write timeout, raises
        /// an exception that is logged and returned as false.
        /// </summary>
        public bool SendMessage(byte[] buf, int length)
        {
            try
            {
                _serialPort.Write(buf, 0, length);
            }
            catch (Exception e)
            {
                Console.WriteLine("serialPort Write:" + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// The text is encoded with the port's own Encoding setting, unlike SendMessage(string),
        /// which converts to ASCII bytes itself.
        /// </summary>
        internal bool Write(string text)
        {
            bool result = true;

            try
            {
                _serialPort.Write(text);
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine("serialPort.Write:" + e.ToString());
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Only logs pin changes. Other kinds of change, such as Break, match none of the branches
        /// and produce no output.
        /// </summary>
        private void SerialPinChangedHandler(object sender, SerialPinChangedEventArgs e)
        {
            if (SerialPinChange.CDChanged == e.EventType)
                Console.WriteLine("SerialPort PinChangedHandler: CDChanged");
            else if (SerialPinChange.CtsChanged == e.EventType)
                Console.WriteLine("SerialPort PinChangedHandler: CtsChanged");
            else if (SerialPinChange.DsrChanged == e.EventType)
                Console.WriteLine("SerialPort PinChangedHandler: DsrChanged");
            else if (SerialPinChange.Ring == e.EventType)
                Console.WriteLine("SerialPort PinChangedHandler: Ring");

        }

        internal bool SendMessage(string msg)
        {
            // Encoding.ASCII replaces characters outside 7-bit ASCII with '?', so "é" goes out as
            // a single '?' byte.
            byte[] buf = System.Text.Encoding.ASCII.GetBytes(msg);
            return SendMessage(buf, buf.Length);
        }
    }
}
