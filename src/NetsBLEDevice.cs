using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

namespace FENSAREX.BAXI {
	class NetsBLEDevice {

		public delegate void BLEEventHandler(object sender, BLEEvent ev);

		public enum BLEPowerLevel {
			BLE_OUTPUT_POWER_MINUS_18DBM = 0,
			BLE_OUTPUT_POWER_MINUS_12DBM = 1,
			BLE_OUTPUT_POWER_MINUS_6DBM = 2,
			BLE_OUTPUT_POWER_0DBM = 3
		}
		
		private System.Timers.Timer commandTimeout;
		private double COMMAND_TIMEOUT = 4000;

		private BLESerialIO _serialIO;
		private BLEEventHandler _evHandler;
		private StringBuilder _rxBuffer = new StringBuilder();

		/// <summary>
		/// The handler is stored before the port opens, so replies that arrive during opening
		/// already have a target. The result is whatever the serial layer reports for the open.
		/// </summary>
		public bool Open(String comport, BLEEventHandler evHandler)
		{
			_serialIO = new BLESerialIO ();
			_evHandler = evHandler;
			return _serialIO.Open (comport, SerialReceivedHandler);
		}

		/// <summary>
		/// Does nothing if Open was never called.
		/// </summary>
		internal void Close()
		{
			if (_serialIO != null) {
				_serialIO.Close ();
			}
		}

		/// <summary>
		/// Get the software version, date and time, board type and other information.
		/// [GI]
		/// </summary>
		/// <returns></returns>
		public bool GetDeviceSoftwareInfo()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("GI");
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Get the universally unique identifier used to identify the BAXI.
		/// [GU]
		/// </summary>
		/// <returns></returns>
		public bool GetUUID()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("GU");
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Get the name given for identifying the BAXI beacon.
		/// [GB]
		/// </summary>
		/// <returns></returns>
		public bool GetBeaconName()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("GB");
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Write the current config for board name, UUID and beacon power level to EEPROM, non-volatile memory.[SW]
		/// </summary>
		/// <returns></returns>
		public bool WriteCurrentConfigToEEPROM()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("SW");
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Factory reset the config for board name, UUID and beacon power level.[SR]
		/// </summary>
		/// <returns></returns>
		public bool FactoryResetDevice()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("SR");
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Reboot the BAXI/BLE device.[SZ]
		/// </summary>
		/// <returns></returns>
		public bool RebootDevice()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("SZ");
			return SendRawCommand(sb.ToString());
		}
		
		/// <summary>
		/// Set the power level of the Beacon.
		/// [SP]
		//1 = -18dBm
		//2 = -12DBm
		//3 = -6dBm
		//4 = 0dBm
		/// </summary>
		/// <returns></returns>
		public bool SetPowerLevel(BLEPowerLevel lvl)
		{
			// The enum values 0..3 go on the wire as the digits 1..4. A value outside the enum
			// sends a bare "SP" with no level digit.
			StringBuilder sb = new StringBuilder ();
			sb.Append ("SP");
			switch(lvl)
			{
			case BLEPowerLevel.BLE_OUTPUT_POWER_MINUS_18DBM:
				sb.Append("1");
				break;
			case BLEPowerLevel.BLE_OUTPUT_POWER_MINUS_12DBM:
				sb.Append("2");
				break;
			case BLEPowerLevel.BLE_OUTPUT_POWER_MINUS_6DBM:
				sb.Append("3");
				break;
			case BLEPowerLevel.BLE_OUTPUT_POWER_0DBM:
				sb.Append("4");
				break;
			}
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Set the user specified UUID. [SU]
		/// The max length for the uuid is 32 bytes.
		/// </summary>
		/// <returns></returns>
		public bool SetUUID(String uuid)
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append ("SU"+uuid);
			return SendRawCommand(sb.ToString());
		}
		
		/// <summary>
		/// Set the user specified beacon name. 
		/// The max length for the name is 10 bytes.[SB]
		/// </summary>
		/// <returns></returns>
		public bool SetBeaconName(String name)
		{
			StringBuilder sb = new StringBuilder ();
			Console.WriteLine ("SetBeaconName: name: " + name + " length: " + name.Length.ToString ());
			sb.Append ("SB"+name);
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Set the led color and flash delay for the BLE.
		/// Values for colors(0-255), flash delay(0-999ms).
		/// [SL]
		/// </summary>
		/// <returns></returns>
		public bool SetLeds(UInt16 r, UInt16 g, UInt16 b, UInt16 delay)
		{
			// Each value is clamped and then zero-padded to three digits, giving a fixed
			// 14-character command. For example, r=5, g=300, b=0, delay=1200 gives
			// "SL005255000999".
			StringBuilder sb = new StringBuilder ();
			if (r > 255) {
				r = 255;
			}
			if (g > 255) {
				g = 255;
			}
			if (b > 255) {
				b = 255;
			}
			if (delay > 999) {
				delay = 999;
			}

			sb.Append ("SL");
			sb.Append (String.Format ("{0:000}", r));
			sb.Append (String.Format ("{0:000}", g));
			sb.Append (String.Format ("{0:000}", b));
			sb.Append (String.Format ("{0:000}", delay));
			return SendRawCommand(sb.ToString());
		}

		/// <summary>
		/// Every command ends with "\n". Open must have succeeded first, because _serialIO is only
		/// assigned there.
		/// </summary>
		public bool SendRawCommand(String command)
		{
			Console.WriteLine ("Sending command: " + command);
			return _serialIO.SendMessage (command + "\n");
		}

		private static void OnCommandTimeout(Object source, ElapsedEventArgs e)
		{
			BLEEvent ev = new BLEEvent (BLEEvent.EventType.COMMAND_TIMEOUT);
			Console.WriteLine ("source: " + source.ToString ());
		}

		/// <summary>
		/// Received chunks build up in _rxBuffer. Parsing waits until more than 2 characters are
		/// buffered, so a short chunk is held until more data arrives. Only lines ended by "\r\n"
		/// are parsed; an unfinished last line stays in _rxBuffer until the rest arrives.
		/// </summary>
		private void SerialReceivedHandler(byte[] msg)
		{
			string received = UTF8Encoding.UTF8.GetString (msg);
			Console.WriteLine ("SerialReceivedHandler received length=" +
				received.Length.ToString () + " data=" +
				received);

			_rxBuffer.Append (received);

			string buffered = _rxBuffer.ToString ();
			if (buffered.Length > 2) {

				// Split the buffer on \r\n matches in the input string.   
				String[] substrings = Regex.Split (buffered, "\r\n");  
				if (substrings.Length > 0)  
				{
					foreach (String line in substrings.Take (substrings.Length - 1)) {
						Console.WriteLine ("splitted out: " + line);
						// Only an exact "OK" counts as success, while any line ending in "ERR" is
						// an error. Empty pieces, such as one between two "\r\n", raise no
						// event.
						if (line.Equals ("OK")) {

							_evHandler.Invoke (this, new BLEEvent(BLEEvent.EventType.SUCCESS));

						} else if (line.EndsWith ("ERR")) {

							_evHandler.Invoke (this, new BLEEvent(BLEEvent.EventType.COMMAND_ERROR));

						} else {
							Console.WriteLine ("data? length=" + line.Length.ToString ());
							if (line.Length != 0) {
								_evHandler.Invoke (this, new BLEEvent (BLEEvent.EventType.DATA, line));
							} 
						}
					}	
					// empty buffer when all parsed, keeping the unfinished last piece
					_rxBuffer.Remove (0, _rxBuffer.Length - substrings[substrings.Length - 1].Length);
				}
			}
		}
	}
}
