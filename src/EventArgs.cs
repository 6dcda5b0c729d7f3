/*
 * Defines COM-visible data classes that are passed with events to the host and as arguments of
 * calls into the library. Each class has a fixed Guid and an AutoDual class interface, and DispId
 * fixes each member's dispatch id, so renaming keeps COM callers working but renumbering or
 * retyping does not. Public parameterless constructors let COM clients create instances, and where
 * one exists with arguments it chains to the full constructor with defaults. Most data sits in
 * public fields that can be changed after construction; DisplayTextEventArgs is the only read-only
 * class.
 */
using System;
using System.Runtime.InteropServices;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Event data holding a single flag, isBankMode, which the parameterless constructor sets to
    /// true.
    /// </summary>
    [Guid("FB928E92-4198-41C3-9DC5-8722A7B11BB3")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BankModeTransactionStatusEventArgs : EventArgs
    {
        [DispId(1)]
        public bool isBankMode;

        /// <summary>
        /// The COM-created default is true, not the bool default of false.
        /// </summary>
        public BankModeTransactionStatusEventArgs() : this(true) { }
        public BankModeTransactionStatusEventArgs(bool isBankMode)
        {
            this.isBankMode = isBankMode;
        }
    }

    /// <summary>
    /// Values are set only through the constructor and exposed through getters, so a subscriber
    /// cannot alter them. The property names use "Displaytext" casing, unlike the fields.
    /// </summary>
    [Guid("FB928E92-4198-41C3-9DC5-8722A7B11BBD")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DisplayTextEventArgs : EventArgs
    {
        private string displayText;
        [DispId(1)]
        public string DisplayText { get { return displayText; } }

        private int displayTextSourceID;
        [DispId(2)]
        public int DisplaytextSourceID { get { return displayTextSourceID; } }

        private int displayTextID;
        [DispId(3)]
        public int DisplaytextID { get { return displayTextID; } }

        public DisplayTextEventArgs() : this(0, 0, "") { }
        /// <summary>
        /// Arguments arrive in the order source id, text id, text, which differs from the order in
        /// which the fields are declared.
        /// </summary>
        public DisplayTextEventArgs(int sourceID, int textID, string text)
        {
            displayText = text;
            displayTextID = textID;
            displayTextSourceID = sourceID;
        }
    }

    [Guid("08EDA7A6-9CCB-4193-A483-146491B831B0")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PrintTextEventArgs : EventArgs
    {
        [DispId(1)]
        public string PrintText;

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public PrintTextEventArgs() : this("") { }
        public PrintTextEventArgs(string text)
        {
            PrintText = text;
        }
    }

    [Guid("C60AFF46-6199-4E42-844A-31E70F85A637")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BarcodeReaderEventArgs : EventArgs
    {
        [DispId(1)]
        public string BarcodeText;

        public BarcodeReaderEventArgs() : this("") { }
        public BarcodeReaderEventArgs(string text)
        {
            BarcodeText = text;
        }
    }

    /// <summary>
    /// Has no constructor, so ErrorCode is 0 and ErrorString is null until they are assigned.
    /// </summary>
    [Guid("82403EAA-87F2-43ED-A3B7-C3C78014E197")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BaxiErrorEventArgs : EventArgs
    {
        [DispId(1)]
        public int ErrorCode;

        [DispId(2)]
        public string ErrorString;
    }

    [Guid("140C87D1-B18E-40C8-97B3-A94527D46A5E")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class TLDReceivedArgs : EventArgs
    {
        [DispId(1)]
        public string TldType;

        [DispId(2)]
        public byte[] TldData;

        /// <summary>
        /// Defaults to an empty type and a zero-length array, not null.
        /// </summary>
        public TLDReceivedArgs() : this("", new byte[] { }) { }
        public TLDReceivedArgs(string type, byte[] data)
        {
            this.TldType = type;
            this.TldData = data;
        }
    }

    [Guid("85E4BA94-5409-4520-BB0E-C450BA996040")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsonReceivedArgs : EventArgs
    {
        [DispId(1)]
        public string JsonString;

        public JsonReceivedArgs() : this("") { }
        public JsonReceivedArgs(string jsonString)
        {
            this.JsonString = jsonString;
        }
    }

    [Guid("51B45AF4-A375-4691-A46B-264CD64E1C04")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class StdRspReceivedArgs : EventArgs
    {
        /// <summary>
        /// Null until assigned, because no constructor sets it.
        /// </summary>
        [DispId(1)]
        public string Response;
    }

    /// <summary>
    /// Carries no data; raising the event is the whole signal.
    /// </summary>
    [Guid("09F7A87F-75A1-4625-8E9B-C7D31BA1C8C8")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class TerminalReadyEventArgs : EventArgs { }

    /// <summary>
    /// Has no constructor, so resultData is null and sucess is false until they are set.
    /// </summary>
    [Guid("7AEE1764-18A1-4622-B365-D0616060CBC5")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ActivateBTCompanionEventArgs : EventArgs
    {
        [DispId(1)]
        public string resultData;
        [DispId(2)]
        public bool sucess;
    }

    /// <summary>
    /// Does not derive from EventArgs; it is an argument object passed into calls.
    /// </summary>
    [Guid("8531FED7-9123-44E3-8B71-660A59029E8F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class AdministrationArgs
    {
        [DispId(1)]
        public string OperID;
        [DispId(2)]
        public int AdmCode;

        [DispId(3)]
        public string OptionalData;

        /// <summary>
        /// Defaults to operator "0000" and the AdminCancel code stored as its int value.
        /// </summary>
        public AdministrationArgs()
        {
            OperID = "0000";
            AdmCode = (int)AdministrationFunctions.AdminCancel;
            OptionalData = "";
        }

        /// <summary>
        /// Parameter names match the field names, so this. is needed; OptionalData becomes "" so
        /// these constructors never leave it null.
        /// </summary>
        public AdministrationArgs(int AdmCode, string OperID)
        {
            this.AdmCode = AdmCode;
            this.OperID = OperID;
            OptionalData = "";
        }

        public AdministrationArgs(int AdmCode, string OperID, string OptionalData)
        {
            this.AdmCode = AdmCode;
            this.OperID = OperID;
            this.OptionalData = OptionalData;
        }
    }

    /// <summary>
    /// Holds up to three type and amount pairs plus text fields. With no constructor, the ints
    /// start at 0 and the strings at null.
    /// </summary>
    [Guid("C9BB82B7-1A68-45DC-9996-B43EE2338905")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class TransferAmountArgs
    {
        [DispId(1)]
        public string OperID;

        [DispId(2)]
        public int Type1;
        [DispId(3)]
        public int Amount1;

        [DispId(4)]
        public int Type2;
        [DispId(5)]
        public int Amount2;

        [DispId(6)]
        public int Type3;
        [DispId(7)]
        public int Amount3;

        [DispId(8)]
        public string HostData;
        [DispId(9)]
        public string ArticleDetails;
        [DispId(10)]
        public string PaymentConditionCode;
        [DispId(11)]
        public string AuthCode;
        [DispId(12)]
        public string OptionalData;
    }

    [Guid("33EB47F9-3F63-481E-9CF8-BC3A3311E9F7")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SendTldArgs
    {
        [DispId(1)]
        public string TldType;

        [DispId(2)]
        public byte[] TldField;

        /// <summary>
        /// Leaves both fields null, unlike the TLDReceivedArgs default, which uses empty values.
        /// </summary>
        public SendTldArgs() { }
        public SendTldArgs(string type, byte[] tldField)
        {
            this.TldType = type;
            this.TldField = tldField;
        }
    }

    [Guid("953353E2-EE2E-4706-815C-6F67FF263418")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SendJsonArgs
    {
        [DispId(1)]
        public string JsonData;

        [DispId(2)]
        public string SubFunction;

        /// <summary>
        /// Defaults both the data and the sub-function to empty strings.
        /// </summary>
        public SendJsonArgs() : this("", "") { }
        public SendJsonArgs(string data, string subFunction)
        {
            this.JsonData = data;
            this.SubFunction = subFunction;
        }
    }

    [Guid("4147A6FD-3BFD-4E0F-B103-E75E010B2C2E")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class TransferCardDataArgs
    {
        [DispId(1)]
        public int TrackType;
        [DispId(2)]
        public string TrackData;

        /// <summary>
        /// Leaves TrackType at 0 and TrackData null.
        /// </summary>
        public TransferCardDataArgs()
        {
        }
        public TransferCardDataArgs(int trackType, string trackData)
        {
            TrackType = trackType;
            TrackData = trackData;
        }
    }

    [Guid("5D40DE26-0BAD-4D28-A0F6-335FD039684C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BiBAdministrationArgs
    {
        [DispId(1)]
        public int AdmCode;
        [DispId(2)]
        public string OperId;

        /// <summary>
        /// Leaves AdmCode at 0 and OperId null.
        /// </summary>
        public BiBAdministrationArgs()
        {
        }

        public BiBAdministrationArgs(int admCode, string operId)
        {
            this.AdmCode = admCode;
            this.OperId = operId;
        }
    }

    [Guid("8E3F6C21-4B7A-4D5E-9C1B-2A7D0F5E6B43")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BiBTransactionArgs
    {
        /// <summary>
        /// The BiB frame body as it is sent after the command byte; byte 0 is the message type.
        /// </summary>
        [DispId(1)]
        public byte[] TransactionData;

        /// <summary>
        /// Leaves TransactionData null.
        /// </summary>
        public BiBTransactionArgs()
        {
        }

        /// <summary>
        /// Stores the array reference as given, so later changes by the caller to that array are
        /// seen through this object.
        /// </summary>
        public BiBTransactionArgs(byte[] transactionData)
        {
            this.TransactionData = transactionData;
        }
    }
}
