/*
 * Parses frames that arrive from the terminal and builds frames to send to it, one command byte
 * per frame. CreateMessageFromITU reads the first byte and picks a DFS13Message subclass, which
 * copies the frame into the shared _data/_dataLength/_cmd fields that the getters read. Outgoing
 * messages are built from a GuiCommand, the BaxiCtrl settings or a flag, and GetByteArray lays out
 * the bytes. DFS13SendDataMessage also relays data between terminal and host: its static Create*
 * helpers put 10-byte ASCII headers in front of host bytes. CreateDataFromITUToHostSendBuffer goes
 * the other way and also sets the shared HostSM.TimeoutInMilliSeconds.
 */
using System;
using System.Linq;
using System.Text;

namespace FENSAREX.BAXI {
    /// <summary>
    /// Base for every frame type here; received frames keep their bytes in _data, while outgoing
    /// ones compute theirs in a GetByteArray override.
    /// </summary>
    internal class DFS13Message : Message
    {
        // Definition of Commands

        internal static class Cmd
        {
            /// <summary>
            /// The first byte of each frame is one of these values; CreateMessageFromITU and
            /// GetName both switch on them.
            /// </summary>
            internal const byte PRINT_TEXT = (byte)'B';
            internal const byte DISPLAY_TEXT = (byte)'A';
            internal const byte LOCAL_MODE = (byte)'D';
            internal const byte SEND_DATA = (byte)'I';
            internal const byte STANDARD_RESP = (byte)'[';
            internal const byte RESET_TIMER = (byte)'C';
            internal const byte DEVICE_ATTRIBUTE_REQUEST = (byte)'`';
            internal const byte DEVICE_ATTRIBUTE = (byte)'a';
            internal const byte STATUS_REQUEST_RESPONSE = (byte)'b';
            internal const byte STATUS_REQUEST_RESPONSE_TLD = (byte)'c';	// STATUS_REQUEST_RESPONSE in multi-tld-format

            internal const byte TRANSFER_AMOUNT = (byte)'Q';
            internal const byte TRANSFER_CARD_DATA = (byte)'R';
            internal const byte ADMINISTRATION = (byte)'S';
            internal const byte BIB = (byte)'ª';

            internal const byte LAST_FINANCIAL_RESULT = (byte)'E';
            internal const byte LINKLAYER_CONTROL_MESSAGE = (byte)'\x01';       // not defined in TLD itu documentation - doing internally

            internal const byte BARCODE_READER_TEXT = (byte)'¼';
        }

        /// <summary>
        /// Frame bytes. Most constructors copy the received frame with its command byte, but a
        /// SEND_DATA frame made by CreateMessageFromITU has the command byte stripped, and
        /// DFS13ResetTimerMessage keeps the caller's array as is.
        /// </summary>
        protected byte[] _data;
        /// <summary>
        /// Count of valid bytes in _data; most readers use it instead of _data.Length, because
        /// DFS13ResetTimerMessage may keep an array longer than this.
        /// </summary>
        protected Int32 _dataLength;
        /// <summary>
        /// Source fields for outgoing frames that are built in GetByteArray; stays null for frames
        /// parsed from the terminal.
        /// </summary>
        protected GuiCommand _GuiCmd;
        /// <summary>
        /// Command byte, set by every subclass constructor here; GetName reads it and outgoing
        /// GetByteArray overrides write it first.
        /// </summary>
        protected byte _cmd;

        /// <summary>
        /// The base throws, so only subclasses that override this can be turned into bytes; each
        /// override shown allocates a fresh array sized for its frame.
        /// </summary>
        internal virtual void GetByteArray(out byte[] ByteArray)
        {
            throw new NotImplementedException();
        }

        internal byte[] GetData()
        {
            // Returns the field itself rather than a copy, so a caller that changes the array
            // changes this message.
            return _data;
        }

        internal byte GetCmd()
        {
            return _cmd;
        }

        internal DFS13Message(Type type)
            : base(type)
        {
        }

        /// <summary>
        /// The base throws NotImplementedException, so calling this on a subclass without its own
        /// override fails.
        /// </summary>
        internal virtual int GetLength()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a short label from _cmd. DISPLAY_TEXT and SEND_DATA add the message content, and
        /// BIB and BARCODE_READER_TEXT have no case, so they get the default label.
        /// </summary>
        internal override string GetName()
        {
            string name = null;

            switch (GetCmd())
            {
                case Cmd.STANDARD_RESP:
                    name = "SR";
                    break;
                case Cmd.DEVICE_ATTRIBUTE_REQUEST:
                    name = "DAR";
                    break;
                case Cmd.DISPLAY_TEXT:
                    name = "DISPLAY_TEXT: " + GetDisplayText();
                    break;
                case Cmd.LOCAL_MODE:
                    name = "LOCAL_MODE";
                    break;
                case Cmd.PRINT_TEXT:
                    name = "PRINT_TEXT";
                    break;
                case Cmd.RESET_TIMER:
                    name = "RESET_TIMER";
                    break;
                case Cmd.SEND_DATA:
                    // The cast holds because only DFS13SendDataMessage constructors set _cmd to
                    // SEND_DATA. The code is shown as an integer, e.g. DATA_FROM_ITU_TO_HOST
                    // ('1','0') gives ('1'<<8)+'0' = 12592.
                    name = "SEND_DATA: " + ((int)((DFS13SendDataMessage)this).GetSendDataCode()).ToString();
                    break;
                case Cmd.STATUS_REQUEST_RESPONSE:
                    name = "SRR";
                    break;
                case Cmd.STATUS_REQUEST_RESPONSE_TLD:
                    name = "SRR_TLD";
                    break;
                case Cmd.TRANSFER_AMOUNT:
                    name = "TRANSFER_AMOUNT";
                    break;
                case Cmd.DEVICE_ATTRIBUTE:
                    name = "DA";
                    break;
                case Cmd.ADMINISTRATION:
                    name = "ADMINISTRATION";
                    break;
                case Cmd.TRANSFER_CARD_DATA:
                    name = "TRANSFER_CARD_DATA";
                    break;
                case Cmd.LAST_FINANCIAL_RESULT:
                    name = "LAST_FINANCIAL_RESULT";
                    break;
                case Cmd.LINKLAYER_CONTROL_MESSAGE:
                    name = "LINKLAYER_CONTROL_MESSAGE";
                    break;
                default:
                    name = "Unknown terminal cmd";
                    break;
            }

            return name;

        }

        /// <summary>
        /// Chooses the subclass from the first byte, so resultFrame needs at least one byte. An
        /// unknown byte, including commands this side only sends such as TRANSFER_AMOUNT, gives a
        /// ControlCommand with UNKNOWN_TERMINAL_FRAME and UsrMsgType.ERROR instead of an exception.
        /// </summary>
        internal static DFS13Message CreateMessageFromITU(Type type, byte[] resultFrame, int resultFrameLength)
        {
			DFS13Message msg; 

			switch (resultFrame[0])
			{
				case Cmd.STANDARD_RESP:
					msg = new DFS13ResponseMessage(resultFrame, resultFrameLength);
					break;
				case Cmd.STATUS_REQUEST_RESPONSE_TLD:
					msg = new DFS13StatusRequestResponseTLD(resultFrame, resultFrameLength);
					break;
				case Cmd.STATUS_REQUEST_RESPONSE:
					msg = new DFS13StatusRequestResponseMessage(resultFrame, resultFrameLength);
					break;
				case Cmd.LOCAL_MODE:
					msg = new DFS13LocalModeMessage(resultFrame, resultFrameLength);
					break;
				case Cmd.LAST_FINANCIAL_RESULT:
					msg = new DFS13LastFinancialTransactionResult(resultFrame, resultFrameLength);
					break;
				case Cmd.PRINT_TEXT:
					msg = new DFS13PrintTextMessage(resultFrame, resultFrameLength);
					break;
				case Cmd.DISPLAY_TEXT:
					msg = new DFS13DisplayTextMessage(resultFrame, resultFrameLength);
					break;
				case Cmd.DEVICE_ATTRIBUTE_REQUEST:
					msg = new DFS13DeviceAttributeRequest(resultFrame, resultFrameLength);
					break;
				case Cmd.SEND_DATA:
					// SEND_DATA is the only case that drops the command byte, so _data starts at
					// the two-character code that SetSendDataCode reads. Example: 'I','1','0',… of
					// length n becomes '1','0',… of length n-1.
					byte[] frame = new byte[resultFrameLength - 1];
					Array.Copy(resultFrame, 1, frame, 0, resultFrameLength - 1);
					msg = new DFS13SendDataMessage(frame, frame.Length);
					break;
				case Cmd.RESET_TIMER:
					msg = new DFS13ResetTimerMessage(resultFrame, resultFrameLength);
					break;
				case Cmd.BARCODE_READER_TEXT:
					msg = new DFS13BarcodeReader(resultFrame, resultFrameLength);
					break;
				default:
					msg = new ControlCommand(ControlCommand.enCommand.UNKNOWN_TERMINAL_FRAME, UsrMsgType.ERROR);
					break;
			}

			return msg;
		}

		/// <summary>
		/// Maps the national-variant ISO 646 (Danish/Norwegian) positions [ \ ] { | } to Æ Ø Å æ ø
		/// å within the first frameLength bytes. The array is passed by ref, so the caller's
		/// variable holds the converted bytes afterwards.
		/// </summary>
		internal void ConvertFromISOR646(ref byte[] frame, int frameLength)
		{
			Conversions.ReplaceCharInByteArr('[', 'Æ', ref frame, frameLength);
			Conversions.ReplaceCharInByteArr('\\', 'Ø', ref frame, frameLength);
			Conversions.ReplaceCharInByteArr(']', 'Å', ref frame, frameLength);
			Conversions.ReplaceCharInByteArr('{', 'æ', ref frame, frameLength);
			Conversions.ReplaceCharInByteArr('|', 'ø', ref frame, frameLength);
			Conversions.ReplaceCharInByteArr('}', 'å', ref frame, frameLength);
		}
	}

	/// <summary>
	/// Print text frame: a 4-byte header followed by the text to print.
	/// </summary>
	class DFS13PrintTextMessage : DFS13Message
	{
		const int PRINT_HEADER_LENGTH = 4;
		public DFS13PrintTextMessage(byte[] frame, int frameLength)
			: base(Type.DFS13_FRAME)
		{
			// Keeps the whole frame, header included; GetPrintText removes the header.
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_usrMsgType = UsrMsgType.PRINT_TEXT;
			_cmd = Cmd.PRINT_TEXT;
			Array.Copy(frame, 0, _data, 0, _dataLength);
		}

		/// <summary>
		/// Outgoing form: the header is 'B', two spaces (32) and '*' (42), followed by the text.
		/// For example "Hi" gives 6 bytes.
		/// </summary>
		internal DFS13PrintTextMessage(string text)
			: base(Type.DFS13_FRAME)
		{
			_dataLength = PRINT_HEADER_LENGTH + text.Length;
			_data = new byte[_dataLength];

			_data[0] = Cmd.PRINT_TEXT;
			_data[1] = 32;
			_data[2] = 32;
			_data[3] = 42;

			// Copies text.Length bytes, so it relies on one byte per character from
			// CharArr2ByteArr.
			Array.Copy(Conversions.CharArr2ByteArr(text.ToCharArray(), text.Length), 0, _data, 4, text.Length);

			_usrMsgType = UsrMsgType.PRINT_TEXT;
			_cmd = Cmd.PRINT_TEXT;
		}

		internal override string GetPrintText()
		{
			// Converts _data itself, so the stored frame keeps the converted letters after the
			// first call. Substring(4) needs at least 4 characters, which means a frame of 4 bytes
			// or more.
			ConvertFromISOR646(ref _data, _dataLength);
			string text = new string(Conversions.ByteArr2CharArr(_data, _dataLength));
			return text.Substring(PRINT_HEADER_LENGTH);
		}
	}

	class DFS13ResetTimerMessage : DFS13Message
	{
		/// <summary>
		/// Reset time in seconds; GetResetTime turns it into milliseconds.
		/// </summary>
		private int _resetTime;

		internal DFS13ResetTimerMessage(byte[] frame, int frameLength)
			: base(Type.DFS13_FRAME)
		{
			// A 4-byte frame is 'C' followed by three ASCII digits, e.g. "C045" gives 5 + 10*4 +
			// 100*0 = 45 seconds; the digits are not checked. Any other length falls back to 60
			// seconds.
			if(frameLength == 4)
			  _resetTime = frame[3] - 48 + 10 * (frame[2] - 48) + 100 * (frame[1] - 48);
			else _resetTime = 60;
            // No copy is made here, so later changes to the caller's array show up in this
            // message.
            _data = frame;
			_dataLength = frameLength;
			_cmd = Cmd.RESET_TIMER;
		}

		internal int GetResetTime()
		{
			// Seconds to milliseconds, e.g. 45 becomes 45000.
			return _resetTime*1000;
		}

		internal override void GetByteArray(out byte[] ByteArray)
		{
			// Copies only the first three stored bytes (the command and the first two digits), so
			// _data must hold at least three.
			ByteArray = new byte[3];
			Array.Copy(_data, 0, ByteArray, 0, 3);
		}
	}

	class DFS13ResponseMessage : DFS13Message
	{
		/// <summary>
		/// Set only by the bool constructor; selects the code that GetByteArray writes.
		/// </summary>
		private bool bRespOk;

		/// <summary>
		/// Always produces 4 bytes: '[','0','0',']' (48, 48, 93) when bRespOk is set, otherwise
		/// '[','0','3',']' with 51 as '3'.
		/// </summary>
		internal override void GetByteArray(out byte[] ByteArray)
		{
			ByteArray = new byte[4];
			int pos = 0;

			ByteArray[pos++] = Cmd.STANDARD_RESP;
			ByteArray[pos++] = 48;

			if (bRespOk)
				ByteArray[pos++] = 48;
			else
				ByteArray[pos++] = 51;

			ByteArray[pos++] = 93;
		}


		/// <summary>
		/// Received response; the copy keeps the brackets so GetStdRspCodeString can slice out the
		/// code.
		/// </summary>
		public DFS13ResponseMessage(byte[] frame, int frameLength)
			: base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_usrMsgType = UsrMsgType.STANDARD_RESPONSE;
			_cmd = Cmd.STANDARD_RESP;
			Array.Copy(frame, 0, _data, 0, _dataLength);
		}

		/// <summary>
		/// Outgoing response; _data is left unset, and only GetByteArray, driven by the flag, is
		/// used to send it.
		/// </summary>
		public DFS13ResponseMessage(Boolean bOk)
			: base(Type.DFS13_FRAME)
		{
			_usrMsgType = UsrMsgType.STANDARD_RESPONSE;
			_cmd = Cmd.STANDARD_RESP;
			bRespOk = bOk;
		}
		
		/// <summary>
		/// For a 4-byte frame returns the two characters between the brackets, e.g. "[00]" gives
		/// "00"; any other length returns null. Checks _data.Length, not _dataLength.
		/// </summary>
		internal override string GetStdRspCodeString()
		{
			byte[] rspCode = new byte[2];

			if (_data.Length == 4)
			{
				Array.Copy(_data, 1, rspCode, 0, 2);
				return new string(Conversions.ByteArr2CharArr(rspCode, 2));
			}
			else
				return null;
		}
	}

	internal class DFS13SendDataMessage : DFS13Message
	{
		/// <summary>
		/// Each value packs two ASCII characters, the first in the high byte, e.g. REC_DATA_AMOUNTS
		/// = ('0'&lt;&lt;8)+'2' = 0x3032. This matches the first two data bytes, so SetSendDataCode
		/// can cast them directly.
		/// </summary>
		internal enum SendDataCode
		{
			// Device to Itu codes:
			REPORTS_DATA_HEADER = ('0' << 8) + '1',
			REC_DATA_AMOUNTS = ('0' << 8) + '2',
			TURNOVER_DATA_AMOUNTS = ('0' << 8) + '3',
			X_REPORT_DATA_AMOUNTS = ('0' << 8) + '4',
			Z_REPORT_DATA_AMOUNTS = ('0' << 8) + '5',
			NOT_USED = ('0' << 8) + '6',
			INFO_FIELD = ('0' << 8) + '7',
			REQ_ENCR_CARD_NUM = ('0' << 8) + '8',
			ENCR_CARD_NUM = ('0' << 8) + '9',
			REQ_ENCR_CARD_NUM_AND_ISSUER_ID = ('0' << 8) + ':',
			ENCR_CARD_NUM_AND_ISSUER_ID = ('0' << 8) + ';',

			// ITU to device codes

			DATA_FROM_ITU_TO_HOST = ('1' << 8) + '0',
			DATA_FROM_HOST_TO_ITU = ('1' << 8) + '1',
			OPEN_FROM_ITU_TO_HOST = ('3' << 8) + '1',
			DISCONNECT_FROM_ITU_TO_HOST = ('3' << 8) + '3',

			SEND_DATA_FROM_ITU_TO_HOST = ('3' << 8) + '4',
			REQUEST_MORE_DATA_FROM_ITU_TO_HOST = ('3' << 8) + '6',
			DATA_PARAMS_FROM_ITU_TO_ECR = ('1' << 8) + '2',
			DATA_PARAMS_FROM_ECR_TO_ITU = ('1' << 8) + '3',
			HOST_DISCONNECT = ('1' << 8) + '4',
			ERROR_CMD_FROM_ECR_TO_ITU = ('1' << 8) + '5',
			B2B_FROM_ECR_TO_HOST_VIA_ITU = ('1' << 8) + '6',
			B2B_FROM_HOST_TO_ECR = ('1' << 8) + '7',
			TOPUP_DATA_FROM_ITU_TO_ECR = ('1' << 8) + '8',
			TLD_REQUEST_FROM_ECR_TO_ITU = ('1' << 8) + '9',
			TLD_RESPONSE_FROM_ITU_TO_ECR = ('1' << 8) + ':',
			TLD_TERM_STAT_FROM_ITU_TO_ECR = ('1' << 8) + ';',
			TERMINAL_READY = ('1' << 8) + '=',
			JSON_REQUEST_FROM_ECR_TO_ITU = ('1' << 8) + '>',
			JSON_RESPONSE_FROM_ITU_TO_ECR = ('1' << 8) + '?',
			JSON_REQUEST_PIN_BYPASS = ('2' << 8) + '1',

			// Special codes used by external interfaces of ITU
			TLD_TAG_DEF_AUTH_HEADER = ('0' << 8) + '<'
		}

		/// <summary>
		/// Taken from the first two data bytes, or given directly by the three-argument
		/// constructor; stays 0, which is not a named member, when the data has fewer than two
		/// bytes.
		/// </summary>
		private SendDataCode _code;

		/// <summary>
		/// Ten-byte ASCII headers that the static Create* helpers put in front of host data. The
		/// first two characters follow the SendDataCode layout, the third separates variants (e.g.
		/// '2' entire or '1' partial after "35"), and seven '0' follow. The arrays are static and
		/// writable, so all callers share them.
		/// </summary>
		internal static byte[] hostToITUHandleFrameHeader = new byte[10] { 
								 (byte)'3', 
								 (byte)'2', 
								 (byte)'2', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};

		internal static byte[] hostToITUEntireDataFrameHeader = new byte[10] { 
								 (byte)'3', 
								 (byte)'5', 
								 (byte)'2', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};

		internal static byte[] hostToITUPartialDataFrameHeader = new byte[10] { 
								 (byte)'3', 
								 (byte)'5', 
								 (byte)'1', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};

		internal static byte[] hostToITURequestMoreDataFrameHeader = new byte[10] { 
								 (byte)'3', 
								 (byte)'6', 
								 (byte)'2', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};

		internal static byte[] ecrToITUErrorMessage = new byte[10] { 
								 (byte)'3', 
								 (byte)'7', 
								 (byte)'2', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};

		internal static byte[] hostToITUFrameHeader = new byte[10] { 
								 (byte)'1', 
								 (byte)'1', 
								 (byte)'2', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};
		// 112' 000000 

		internal static byte[] errorCommandFromECRToITUFrameHeader = new byte[10] { 
								 (byte)'1', 
								 (byte)'5', 
								 (byte)'2', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0', 
								 (byte)'0'};
		// 152' 000000 	   


		const int HEADER_SIZE = 1;
		/// <summary>
		/// Size of the fixed leading field of send-data bytes, the same as the 10-byte headers
		/// above; GetDataFieldInSendDataBuffer returns what follows it.
		/// </summary>
		const int SEND_DATA_FIXED_FIELD_SIZE = 10;
		/// <summary>
		/// Outgoing message from a GuiCommand: Data must already begin with the two-character code
		/// for SetSendDataCode to read. GetByteArray adds the 'I' command byte.
		/// </summary>
		internal DFS13SendDataMessage(GuiCommand gCmd)
			: base(Type.DFS13_FRAME)
		{
			_GuiCmd = gCmd;
			_data = Conversions.CharArr2ByteArr(_GuiCmd.Data.ToCharArray(), _GuiCmd.Data.Length);
			_dataLength = _data.Length;
			_usrMsgType = UsrMsgType.SEND_DATA;
			SetSendDataCode();
			_cmd = Cmd.SEND_DATA;
		}

		/// <summary>
		/// Expects bytes without the command byte, as CreateMessageFromITU passes them, so the code
		/// sits at index 0 and 1.
		/// </summary>
		internal DFS13SendDataMessage(byte[] frame, int frameLength) 
			: base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_cmd = Cmd.SEND_DATA;
			Array.Copy(frame, 0, _data, 0, _dataLength);
			SetSendDataCode(); 
			_usrMsgType = UsrMsgType.SEND_DATA;
			_GuiCmd = null;
		}

		/// <summary>
		/// The code is given explicitly and the data is not inspected, so it need not match the
		/// first two bytes.
		/// </summary>
		internal DFS13SendDataMessage(SendDataCode code, byte[] frame, int frameLength) 
			: base(Type.DFS13_FRAME)
		{
			_code = code;
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_cmd = Cmd.SEND_DATA;
			_usrMsgType = UsrMsgType.SEND_DATA;
			Array.Copy(frame, 0, _data, 0, _dataLength);
			_GuiCmd = null;
		}

		/// <summary>
		/// Leaves _code unchanged when there is no data or fewer than two bytes.
		/// </summary>
		private void SetSendDataCode()
		{
			if (_data == null || _data.Length < 2)
				return;

			_code = (SendDataCode)((_data[0] << 8) + _data[1]);
		}

		/// <summary>
		/// Returns the bytes after the 10-byte fixed field, e.g. _dataLength 25 gives 15 bytes from
		/// offset 10. Returns false with buf null when there are 10 bytes or fewer.
		/// </summary>
		internal bool GetDataFieldInSendDataBuffer(out byte[] buf)
		{
			bool result = false;
			int length = 0;

			buf=null;

			if (_dataLength > SEND_DATA_FIXED_FIELD_SIZE)
			{
			  length = _dataLength-SEND_DATA_FIXED_FIELD_SIZE;
			  buf=new byte[length];
			  Array.Copy(_data, SEND_DATA_FIXED_FIELD_SIZE, buf, 0, length);
			  result=true;
			}
			return result;
		}

		/// <summary>
		/// Decodes all stored bytes, including the leading two-character code.
		/// </summary>
		internal override String  GetReceivedData()
		{
			return new string(Conversions.ByteArr2CharArr(_data, _dataLength));
		}

		/// <summary>
		/// The frame is the 'I' command byte followed by every stored byte, 1 + _dataLength in
		/// total.
		/// </summary>
		internal override void GetByteArray(out byte[] ByteArray)
		{
            int pos = 0;
			ByteArray = new byte[1 + _dataLength];
            ByteArray[pos++] = Cmd.SEND_DATA;
			Array.Copy(_data, 0, ByteArray, pos, _dataLength);
			pos += _dataLength;
		}

		public SendDataCode GetSendDataCode()
		{
			return _code;
		}

		/// <summary>
		/// Copies the "152" plus seven '0' header and overwrites its third byte with commandCode.
		/// Index 10 keeps the array's default zero, and the text starts at index 11. Example:
		/// HOST_CONNECT_FAILED gives "150"+"0000000", a 0 byte and the 17-character text, 28 bytes
		/// in all. Unlisted commands use the default code '2'.
		/// </summary>
		internal static byte[] CreateErrorCommandFromECRToITUFrame(ControlCommand.enCommand ctrlCmd)
		{
			char commandCode;
			string errorText;
			byte[] dataToSendToITU;
			switch (ctrlCmd)
			{
				case ControlCommand.enCommand.HOST_SEND_FAIL: commandCode = '2'; errorText = "Sending feilet"; break;
				case ControlCommand.enCommand.HOST_NO_RESPONSE: commandCode = '1'; errorText = "Mottak tidsavbrudd"; break; //reading time out
				case ControlCommand.enCommand.HOST_CONNECT_FAILED: commandCode = '0'; errorText = "Oppkobling feilet"; break;
				default: commandCode = '2'; errorText = "Sending feilet 2"; break;
			}

			dataToSendToITU = new byte[errorCommandFromECRToITUFrameHeader.Length + 1 + errorText.Length];
			Array.Copy(errorCommandFromECRToITUFrameHeader, 0, dataToSendToITU, 0, errorCommandFromECRToITUFrameHeader.Length);
			dataToSendToITU[2] = (byte)commandCode;
			Array.Copy(Conversions.CharArr2ByteArr(errorText.ToCharArray(), errorText.Length), 0, dataToSendToITU, errorCommandFromECRToITUFrameHeader.Length + 1, errorText.Length);
			return dataToSendToITU;
		}

		/// <summary>
		/// Nothing is allocated here, so the caller must pass a sendDataFrameBuffer of at least
		/// receivedFromHostLength - 2 + 10 bytes. The first two host bytes are dropped and the
		/// "112" header is added, e.g. 50 host bytes give 58.
		/// </summary>
		internal static void CreateFromHostToITUSendDataFrame(byte[] receivedFromHostBuffer, int receivedFromHostLength, ref byte[] sendDataFrameBuffer, ref int sendDataFrameLength)
		{
			sendDataFrameLength = receivedFromHostLength - 2 + hostToITUFrameHeader.Length;
			Array.Copy(hostToITUFrameHeader, 0, sendDataFrameBuffer, 0, hostToITUFrameHeader.Length);
			Array.Copy(receivedFromHostBuffer, 2, sendDataFrameBuffer, hostToITUFrameHeader.Length, receivedFromHostLength - 2);
		}

		/// <summary>
		/// Adds the "322" header in front of the whole host buffer; the resulting length is
		/// received + 10, and the caller's buffer must already be that large.
		/// </summary>
		internal static void CreateFromHostToITUSendHandleDataFrame(byte[] receivedFromHostBuffer, int receivedFromHostLength, ref byte[] sendDataFrameBuffer, ref int sendDataFrameLength)
		{
			sendDataFrameLength = receivedFromHostLength + hostToITUHandleFrameHeader.Length;
			Array.Copy(hostToITUHandleFrameHeader, 0, sendDataFrameBuffer, 0, hostToITUHandleFrameHeader.Length);
			Array.Copy(receivedFromHostBuffer, 0, sendDataFrameBuffer, hostToITUHandleFrameHeader.Length, receivedFromHostLength);
		}

		/// <summary>
		/// Same layout as the handle frame, but with the "352" header for data sent in one piece.
		/// </summary>
		internal static void CreateFromHostToITUSendEntireDataFrame(byte[] receivedFromHostBuffer, int receivedFromHostLength, ref byte[] sendDataFrameBuffer, ref int sendDataFrameLength)
		{
			sendDataFrameLength = receivedFromHostLength + hostToITUEntireDataFrameHeader.Length;
			Array.Copy(hostToITUEntireDataFrameHeader, 0, sendDataFrameBuffer, 0, hostToITUEntireDataFrameHeader.Length);
			Array.Copy(receivedFromHostBuffer, 0, sendDataFrameBuffer, hostToITUEntireDataFrameHeader.Length, receivedFromHostLength);
		}

		/// <summary>
		/// Uses the "351" header; the third character is the only difference from the entire-data
		/// frame.
		/// </summary>
		internal static void CreateFromHostToITUSendPartialDataFrame(byte[] receivedFromHostBuffer, int receivedFromHostLength, ref byte[] sendDataFrameBuffer, ref int sendDataFrameLength)
		{
			sendDataFrameLength = receivedFromHostLength + hostToITUPartialDataFrameHeader.Length;
			Array.Copy(hostToITUPartialDataFrameHeader, 0, sendDataFrameBuffer, 0, hostToITUPartialDataFrameHeader.Length);
			Array.Copy(receivedFromHostBuffer, 0, sendDataFrameBuffer, hostToITUPartialDataFrameHeader.Length, receivedFromHostLength);
		}

		/// <summary>
		/// Adds the "362" header in front of the host bytes, with the same length rule of received
		/// + 10.
		/// </summary>
		internal static void CreateFromHostToITURequestMoreDataFrame(byte[] receivedFromHostBuffer, int receivedFromHostLength, ref byte[] sendDataFrameBuffer, ref int sendDataFrameLength)
		{
			sendDataFrameLength = receivedFromHostLength + hostToITURequestMoreDataFrameHeader.Length;
			Array.Copy(hostToITURequestMoreDataFrameHeader, 0, sendDataFrameBuffer, 0, hostToITURequestMoreDataFrameHeader.Length);
			Array.Copy(receivedFromHostBuffer, 0, sendDataFrameBuffer, hostToITURequestMoreDataFrameHeader.Length, receivedFromHostLength);
		}


		/// <summary>
		/// Adds the "372" header in front of the given bytes; like the others it writes into the
		/// caller's preallocated buffer.
		/// </summary>
		internal static void CreateFromECRToITUErrorMessage(byte[] receivedFromHostBuffer, int receivedFromHostLength, ref byte[] sendDataFrameBuffer, ref int sendDataFrameLength)
		{
			sendDataFrameLength = receivedFromHostLength + ecrToITUErrorMessage.Length;
			Array.Copy(ecrToITUErrorMessage, 0, sendDataFrameBuffer, 0, ecrToITUErrorMessage.Length);
			Array.Copy(receivedFromHostBuffer, 0, sendDataFrameBuffer, ecrToITUErrorMessage.Length, receivedFromHostLength);

		}

		/// <summary>
		/// Produces the bytes to pass from this terminal message to the host, or null for any other
		/// code or for data that is too short. Only DATA_FROM_ITU_TO_HOST changes the shared
		/// HostSM.TimeoutInMilliSeconds as a side effect.
		/// </summary>
		internal byte[] CreateDataFromITUToHostSendBuffer()
		{
			byte[] dataFromITUToHostBuffer;
            switch (GetSendDataCode())
			{
                case DFS13SendDataMessage.SendDataCode.DATA_FROM_ITU_TO_HOST:

				    // Reads bytes 9 to 11 as ASCII seconds, e.g. "045" gives 45000 ms. Fewer bytes
				    // give a shorter string, and a failed parse falls back to 60000 ms.
				    byte[] possibleTimeoutBytes = GetData().Skip(9).Take(3).ToArray();

				    int converted;
					int milliSecsFromString;
				    if (!Int32.TryParse(System.Text.Encoding.UTF8.GetString(possibleTimeoutBytes), out converted))
				    {
				        milliSecsFromString = 60000;
				    }
				    else
				    {
				        milliSecsFromString = converted*1000;
				    }

				    HostSM.TimeoutInMilliSeconds = milliSecsFromString;

					// The payload starts at offset 15 (1 + 10 + 4). Example: 115 data bytes give
					// length 100, and a 102-byte buffer starting 0x00, 0x64.
					int length = GetData().Length - (HEADER_SIZE + SEND_DATA_FIXED_FIELD_SIZE + 4);
					if (length < 0)
					{
						dataFromITUToHostBuffer = null;
						break;
					}
					dataFromITUToHostBuffer = new byte[length + 2];
					// Big-endian two-byte length; the bytes hold only the low 16 bits, so lengths
					// above 65535 are not represented in full.
					dataFromITUToHostBuffer[0] = (byte)(length >> 8);
					dataFromITUToHostBuffer[1] = (byte)(length & 0xFF);
					Array.Copy(GetData(), (HEADER_SIZE + SEND_DATA_FIXED_FIELD_SIZE + 4), dataFromITUToHostBuffer, 2, length);
					break;

				// These codes hand over the stored _data array itself, so the host side and this
				// message share one array.
				case DFS13SendDataMessage.SendDataCode.OPEN_FROM_ITU_TO_HOST:
				case DFS13SendDataMessage.SendDataCode.SEND_DATA_FROM_ITU_TO_HOST:
				case DFS13SendDataMessage.SendDataCode.REQUEST_MORE_DATA_FROM_ITU_TO_HOST:

					dataFromITUToHostBuffer = GetData();
					break;
				default: dataFromITUToHostBuffer = null; break;

			}

			return dataFromITUToHostBuffer;

		}

		/// <summary>
		/// Returns the bytes from iPos up to the first iSeparator and moves iPos past it, e.g.
		/// "ab;c" from 0 with ';' gives "ab" and iPos 3. Only sData[iPos] is tested, so with no
		/// separator the index passes the end, the catch returns null, and iPos stays advanced.
		/// </summary>
		private byte[] ReadToSeparator(byte[] sData, ref int iPos, int iSeparator)
		{
			byte[] retVal;
			int iStart = iPos;
			try
			{
				for (int iCount = iPos; iCount <= sData.Length; iCount++)
				{
					if (sData[iPos] == iSeparator)
					{
						//Hittat separator
						retVal = new byte[iPos - iStart];
						Array.Copy(sData, iStart, retVal, 0, iPos - iStart);
						iPos = iPos + 1; 
						return retVal;
					}
					else
					{
						iPos = iPos + 1;
					}
				}
				return null;
			}
			catch
			{
				return null;
			}
		}

	}

	class DFS13StatusRequestResponseMessage :DFS13Message
	{
		/// <summary>
		/// Keeps a copy of the frame with no further parsing.
		/// </summary>
		public DFS13StatusRequestResponseMessage(byte[] frame, int frameLength) : base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_usrMsgType = UsrMsgType.SRR;
			_cmd = Cmd.STATUS_REQUEST_RESPONSE;
			Array.Copy(frame, 0, _data, 0, _dataLength);
		}
	}

	class DFS13StatusRequestResponseTLD : DFS13Message
	{
		/// <summary>
		/// Pieces of the text split on ';'; stays null when the frame has no ';', and GetElement
		/// then returns "".
		/// </summary>
		private String[] _tokens;
		private String _dataString;

		public DFS13StatusRequestResponseTLD(byte[] frame, int frameLength) : base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_usrMsgType = UsrMsgType.SRR_TLD;
			_cmd = Cmd.STATUS_REQUEST_RESPONSE_TLD;
			Array.Copy(frame, 0, _data, 0, _dataLength);
			_dataString = new String (Conversions.ByteArr2CharArr(_data, _dataLength));

			if (_dataString.IndexOf(';') != -1)
			{
				// Makes at most 50 pieces; anything past the 49th separator stays in the last
				// piece.
				_tokens = _dataString.Split(new char[] { ';' }, 50);
			}
		}

		/// <summary>
		/// Removes the command byte before the TLD lookup; returns null when TLDParser does not
		/// find the tag.
		/// </summary>
		internal override string GetTLDEntryAsString(Byte[] tldTag)
		{
			byte[] value;
			byte[] data = new byte[_dataLength - 1];
			Array.Copy(_data, 1, data, 0, _dataLength - 1);

			if (TLDParser.GetTLDTag(tldTag, data, out value))
			{
				return new string(Conversions.ByteArr2CharArr(value, value.Length));
			}
			else
				return null;
		}

		/// <summary>
		/// A new copy of the frame without its command byte, so _dataLength must be at least 1.
		/// </summary>
		internal override byte[] GetTerminalDeviceData()
		{
			byte[] data = new byte[_dataLength - 1];
			Array.Copy(_data, 1, data, 0, _dataLength - 1);
			return data;
		}

		/// <summary>
		/// Needs both the quoted "od" key and a '{'. Returns the text from the first '{' through
		/// the last '}', e.g. c…{"od":{"x":1}} gives {"od":{"x":1}}; otherwise returns an empty
		/// string.
		/// </summary>
		internal override string GetSRROptionalData()
		{
			if (!_dataString.Contains("\"od\""))
				return String.Empty;

			if (_dataString.IndexOf("{") < 0)
				return String.Empty;

			return _dataString.Substring(_dataString.IndexOf("{"), _dataString.LastIndexOf("}") - _dataString.IndexOf("{") + 1);

		}

		/// <summary>
		/// Returns "" when there are no tokens or the index is past the end.
		/// </summary>
		string GetElement(int index)
		{
			if (_tokens == null)
				return "";

			if (index >= _tokens.Length)
				return "";

			return _tokens[index];
		}
	}

	class DFS13TransferAmountMessage : DFS13Message
	{
		public DFS13TransferAmountMessage(GuiCommand gCmd) : base(Type.DFS13_FRAME)
		{
			_GuiCmd = gCmd;
			_cmd = Cmd.TRANSFER_AMOUNT;
		}

		/// <summary>
		/// The base length of 62 covers the command byte, twenty '0', a four-character OperID, a
		/// '0', and three groups of a type byte with 11 amount characters. An OperID of any other
		/// length makes this count wrong.
		/// </summary>
		internal override void  GetByteArray(out byte[] ByteArray)
		{
			String amountStr;
			int pos = 0;
			int length = 62;
			bool useArtDataFs = false;
			bool useArtSetFs = false;
			bool useFunCodeFs = false;
			bool useAddDataFs = false;

			if (_GuiCmd.Data != null)
				length += _GuiCmd.Data.Length;

			// Each later optional field also turns on the separators of every earlier field, so
			// fields stay at fixed separator positions even when earlier ones are empty. Example:
			// only AuthCode "123456" gives 62 + 6 + 3 separators = 71 bytes.
			if (_GuiCmd.ArticleDetails != null && _GuiCmd.ArticleDetails.Length > 0)
			{
				useArtDataFs = true;
				length += _GuiCmd.ArticleDetails.Length;
			}

			if (_GuiCmd.PaymentConditionCode != null && _GuiCmd.PaymentConditionCode.Length > 0)
			{
				useArtDataFs = true;
				useArtSetFs = true;
				length += 3;
			}


			if (_GuiCmd.AuthCode != null && _GuiCmd.AuthCode.Length > 0)
			{
				useArtDataFs = true;
				useArtSetFs = true;
				useFunCodeFs = true;
				length += _GuiCmd.AuthCode.Length;
			}

			if (_GuiCmd.OptionalData != null && _GuiCmd.OptionalData.Length > 0)
			{
				useArtDataFs = true;
				useArtSetFs = true;
				useFunCodeFs = true;
				useAddDataFs = true;
				length += _GuiCmd.OptionalData.Length;
			}

			if (useArtDataFs)
				length++;

			if (useArtSetFs)
				length++;

			if (useFunCodeFs)
				length++;

			if (useAddDataFs)
				length++;

			ByteArray = new byte[length];

			ByteArray[pos++] = _cmd;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = 48;
			Array.Copy(Conversions.CharArr2ByteArr(_GuiCmd.OperID.ToCharArray(), _GuiCmd.OperID.Length), 0, ByteArray, pos, _GuiCmd.OperID.Length);
			pos += _GuiCmd.OperID.Length;
			ByteArray[pos++] = 48;
			ByteArray[pos++] = (byte)_GuiCmd.Type1;
			amountStr = GetAmountString(_GuiCmd.Amount1);
			Array.Copy(Conversions.CharArr2ByteArr(amountStr.ToCharArray(), amountStr.Length), 0, ByteArray, pos, amountStr.Length);
			pos += amountStr.Length;
			ByteArray[pos++] = (byte)_GuiCmd.Type2;
			// Type2 is always written, but Amount2 is written only when Type1 is '3'; otherwise 11
			// spaces keep the width.
			if (_GuiCmd.Type1 == '3')
				amountStr = GetAmountString(_GuiCmd.Amount2);
			else
				amountStr = "           ";
			Array.Copy(Conversions.CharArr2ByteArr(amountStr.ToCharArray(), amountStr.Length), 0, ByteArray, pos, amountStr.Length);
			pos += amountStr.Length;
			ByteArray[pos++] = (byte)_GuiCmd.Type3;
			// Amount3 is written whenever Type3 is not '0'; with '0' the field is 11 spaces.
			if (_GuiCmd.Type3 != '0')
				amountStr = GetAmountString(_GuiCmd.Amount3);
			else
				amountStr = "           ";

			Array.Copy(Conversions.CharArr2ByteArr(amountStr.ToCharArray(), amountStr.Length), 0, ByteArray, pos, amountStr.Length);
			pos += amountStr.Length;

			if (_GuiCmd.Data != null && _GuiCmd.Data.Length > 0)
			{
				Array.Copy(Conversions.CharArr2ByteArr(_GuiCmd.Data.ToCharArray(), _GuiCmd.Data.Length), 0, ByteArray, pos, _GuiCmd.Data.Length);
				pos += _GuiCmd.Data.Length;
			}

			// 28 is the ASCII field separator (FS) that goes between the optional fields.
			if (useArtDataFs)
				ByteArray[pos++] = 28; // tsc instr har dette feltet som en 28 istedetfor en 0

			if (_GuiCmd.ArticleDetails != null && _GuiCmd.ArticleDetails.Length > 0)
			{
				Array.Copy(Conversions.CharArr2ByteArr(_GuiCmd.ArticleDetails.ToCharArray(), _GuiCmd.ArticleDetails.Length), 0, ByteArray, pos, _GuiCmd.ArticleDetails.Length);
				pos += _GuiCmd.ArticleDetails.Length;
			}

			if (useArtSetFs)
				ByteArray[pos++] = 28; // tsc instr har dette feltet som en 28 istedetfor en 0

			if (_GuiCmd.PaymentConditionCode != null && _GuiCmd.PaymentConditionCode.Length > 0)
			{
				// Pads to three characters with spaces, e.g. "7" becomes "7  ".
				char[] toSend = { ' ', ' ', ' ' };
				for (int i = 0; i < _GuiCmd.PaymentConditionCode.Length; i++)
				{
					toSend[i] = _GuiCmd.PaymentConditionCode[i];
				}

				Array.Copy(Conversions.CharArr2ByteArr(toSend, toSend.Length), 0, ByteArray, pos, toSend.Length);
				pos += toSend.Length;
			}

			if (useFunCodeFs)
				ByteArray[pos++] = 28; // tsc instr har dette feltet som en 28 istedetfor en 0

			if (_GuiCmd.AuthCode != null && _GuiCmd.AuthCode.Length > 0)
			{
				Array.Copy(Conversions.CharArr2ByteArr(_GuiCmd.AuthCode.ToCharArray(), _GuiCmd.AuthCode.Length), 0, ByteArray, pos, _GuiCmd.AuthCode.Length);
				pos += _GuiCmd.AuthCode.Length;
			}

			if (useAddDataFs)
				ByteArray[pos++] = 28; // tsc instr har dette feltet som en 28 istedetfor en 0

			if (_GuiCmd.OptionalData != null && _GuiCmd.OptionalData.Length > 0)
			{
				Array.Copy(Conversions.CharArr2ByteArr(_GuiCmd.OptionalData.ToCharArray(), _GuiCmd.OptionalData.Length), 0, ByteArray, pos, _GuiCmd.OptionalData.Length);
				pos += _GuiCmd.OptionalData.Length;
			}

		}

		/// <summary>
		/// Left-pads the decimal amount with zeros to 11 characters, e.g. 12550 gives
		/// "00000012550".
		/// </summary>
		private String GetAmountString(int amount)
		{
			String amountStr = amount.ToString();

			int length = 11 - amountStr.Length;
			char[] zeroBuf = new char[length];
			for (int i = 0; i < length; i++)
				zeroBuf[i] = '0';
			amountStr = new string(zeroBuf);
			amountStr += amount.ToString();
			return amountStr;
		}
	}

	class DFS13TransferCardDataMessage : DFS13Message
	{
		public DFS13TransferCardDataMessage(GuiCommand gCmd) : base(Type.DFS13_FRAME)
		{
			_GuiCmd = gCmd;
			_cmd = Cmd.TRANSFER_CARD_DATA;
		}

		/// <summary>
		/// Layout: command, '0', the track type character and the track data, so the frame is track
		/// length + 3 bytes.
		/// </summary>
		internal override void GetByteArray(out byte[] ByteArray)
		{
			ByteArray = new byte[_GuiCmd.TrackData.Length + 3]; //un,onsigned,cmd,trackData
			int pos = 0;
			ByteArray[pos++] = _cmd;
			ByteArray[pos++] = 48; // unsigned
			ByteArray[pos++] = (byte)_GuiCmd.TrackType;
			Array.Copy(Conversions.CharArr2ByteArr(_GuiCmd.TrackData.ToCharArray(), _GuiCmd.TrackData.Length), 0, ByteArray, pos, _GuiCmd.TrackData.Length);
			pos += _GuiCmd.TrackData.Length;
		}
	}

	/// <summary>
	/// Display text from the terminal: byte 1 is the display source ID digit, bytes 2-3 the text
	/// ID as two digits, then the text.
	/// </summary>
	class DFS13DisplayTextMessage : DFS13Message
	{
		const int DISPLAY_HEADER_LENGTH = 4;
		public DFS13DisplayTextMessage(byte[] frame, int frameLength)
			: base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_usrMsgType = UsrMsgType.DISPLAY_TEXT;
			_cmd = Cmd.DISPLAY_TEXT;
			Array.Copy(frame, 0, _data, 0, _dataLength);
		}

		/// <summary>
		/// Example: "A101Hello" gives "Hello". The conversion runs on a copy, so _data is
		/// unchanged, and frames of 4 bytes or fewer give "".
		/// </summary>
		internal override string GetDisplayText()
		{
			if (_dataLength <= DISPLAY_HEADER_LENGTH)
				return "";
			byte[] text = new byte[_dataLength - DISPLAY_HEADER_LENGTH];
			Array.Copy(_data, DISPLAY_HEADER_LENGTH, text, 0, text.Length);
			ConvertFromISOR646(ref text, text.Length);
			return new string(Conversions.ByteArr2CharArr(text, text.Length));
		}

		internal override int GetDisplayTextSourceID()
		{
			// Returns 0 when the frame is only the command byte; the byte is not checked to be a
			// digit.
			return _dataLength > 1 ? _data[1] - '0' : 0;
		}

		internal override int GetDisplayTextID()
		{
			// Two ASCII digits, e.g. '1','2' give 12; frames of 3 bytes or fewer give 0.
			return _dataLength > 3 ? 10 * (_data[2] - '0') + (_data[3] - '0') : 0;
		}
	}

	/// <summary>
	/// Device attribute request (DAR) from the terminal: the command byte alone.
	/// </summary>
	class DFS13DeviceAttributeRequest : DFS13Message
	{
		public DFS13DeviceAttributeRequest(byte[] frame, int frameLength)
			: base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_cmd = Cmd.DEVICE_ATTRIBUTE_REQUEST;
			Array.Copy(frame, 0, _data, 0, _dataLength);
		}
	}

	/// <summary>
	/// Device attributes (DA) sent to the terminal in answer to its DAR: the vendor info, then the
	/// ECR settings as decimal numbers, all separated by ';'.
	/// </summary>
	class DFS13DeviceAttributeMessage : DFS13Message
	{
		private string _text;

		internal DFS13DeviceAttributeMessage(BaxiCtrl baxi)
			: base(Type.DFS13_FRAME)
		{
			_cmd = Cmd.DEVICE_ATTRIBUTE;
			// The VendorInfoExtended string comes first, then twelve integer settings in array
			// order, each after a ';', e.g. "info;1;40;…". Changing the array order changes each
			// value's position in the text.
			_text = baxi.VendorInfoExtended + ";" + string.Join(";", new int[] {
				baxi.CutterSupport, baxi.PrinterWidth, baxi.DisplayWidth, baxi.IndicateEotTransaction,
				baxi.AutoGetCustomerInfo, baxi.TerminalReady, baxi.UseDisplayTextID, baxi.UseExtendedLocalMode,
				baxi.UseSplitDisplayText, baxi.AlwaysUseTotalAmountInExtendedLM, baxi.PreventLoyaltyFromPurchase,
				baxi.PinByPass });
		}

		/// <summary>
		/// Writes the command byte and then one byte per character of the text.
		/// </summary>
		internal override void GetByteArray(out byte[] ByteArray)
		{
			ByteArray = new byte[1 + _text.Length];
			ByteArray[0] = _cmd;
			Array.Copy(Conversions.CharArr2ByteArr(_text.ToCharArray(), _text.Length), 0, ByteArray, 1, _text.Length);
		}
	}

	/// <summary>
	/// Administration: command byte, twenty '0' bytes, the four-character OperID, one '0', the
	/// admin code as high then low byte, then byte 28 and the optional data when there is any.
	/// </summary>
	class DFS13AdministrationMessage : DFS13Message
	{
		public DFS13AdministrationMessage(GuiCommand gCmd) : base(Type.DFS13_FRAME)
		{
			_GuiCmd = gCmd;
			_cmd = Cmd.ADMINISTRATION;
		}

		internal override void GetByteArray(out byte[] ByteArray)
		{
			string optionalData = _GuiCmd.OptionalData ?? "";
			string operId = _GuiCmd.OperID;
			int pos = 0;
			// Example: OperID "0001" with no optional data gives 1 + 20 + 4 + 3 = 28 bytes;
			// optional "xy" adds the separator and 2 bytes, giving 31.
			ByteArray = new byte[1 + 20 + operId.Length + 3 + (optionalData.Length > 0 ? 1 + optionalData.Length : 0)];
			ByteArray[pos++] = _cmd;
			for (int i = 0; i < 20; i++)
				ByteArray[pos++] = 48;
			Array.Copy(Conversions.CharArr2ByteArr(operId.ToCharArray(), operId.Length), 0, ByteArray, pos, operId.Length);
			pos += operId.Length;
			ByteArray[pos++] = 48;
			// AdminCode 0x3130 is written as 0x31 then 0x30; bits above the low 16 are dropped.
			ByteArray[pos++] = (byte)(_GuiCmd.AdminCode >> 8);
			ByteArray[pos++] = (byte)(_GuiCmd.AdminCode & 0xFF);
			if (optionalData.Length > 0)
			{
				ByteArray[pos++] = 28;
				Array.Copy(Conversions.CharArr2ByteArr(optionalData.ToCharArray(), optionalData.Length), 0, ByteArray, pos, optionalData.Length);
			}
		}
	}

	/// <summary>
	/// BiB frame: for an administration the command byte, the six-character OperId and the admin
	/// code as high then low byte; for a transaction the command byte and the transaction data.
	/// </summary>
	class DFS13BiBMessage : DFS13Message
	{
		public DFS13BiBMessage(GuiCommand gCmd) : base(Type.DFS13_FRAME)
		{
			_GuiCmd = gCmd;
			_cmd = Cmd.BIB;
		}

		internal override void GetByteArray(out byte[] ByteArray)
		{
			// Each AdminCode byte becomes a char that CharArr2ByteArr turns back into a byte; any
			// other command sends bibData unchanged.
			string body = _GuiCmd.Cmd == GuiCommand.enCommand.GUICMD_BIB_ADMINISTRATION
				? _GuiCmd.OperID + (char)(_GuiCmd.AdminCode >> 8) + (char)(_GuiCmd.AdminCode & 0xFF)
				: _GuiCmd.bibData;
			ByteArray = new byte[1 + body.Length];
			ByteArray[0] = _cmd;
			Array.Copy(Conversions.CharArr2ByteArr(body.ToCharArray(), body.Length), 0, ByteArray, 1, body.Length);
		}
	}

	/// <summary>
	/// Barcode reader text from the terminal: the text after the command byte.
	/// </summary>
	class DFS13BarcodeReader : DFS13Message
	{
		public DFS13BarcodeReader(byte[] frame, int frameLength)
			: base(Type.DFS13_FRAME)
		{
			_dataLength = frameLength;
			_data = new byte[_dataLength];
			_usrMsgType = UsrMsgType.BARCODE_READER_TEXT;
			_cmd = Cmd.BARCODE_READER_TEXT;
			Array.Copy(frame, 0, _data, 0, _dataLength);
		}

		internal override string GetBarcodeReaderText()
		{
			// Substring(1) removes the command byte, so the frame must contain at least that byte.
			return new string(Conversions.ByteArr2CharArr(_data, _dataLength)).Substring(1);
		}
	}
}
