/*
 * Represents one command sent as a GUI_COMMAND message, identified by an enCommand value fixed at
 * construction. The sender fills in the public fields that the command needs, such as operator id,
 * up to three type and amount pairs, track data and pay-at-table details. GetName turns the
 * command into the label used when the message is logged.
 */
using System;

namespace FENSAREX.BAXI
{
    class GuiCommand : Message
    {
        /// <summary>
        /// Values are explicit, so renumbering changes what any stored or compared number means.
        /// GUICMD_INVALID is the only negative value.
        /// </summary>
        internal enum enCommand
        {
            GUICMD_INVALID = -1,
            GUICMD_INTERNAL_RESEND = 0,
            GUICMD_OPEN_REQUEST = 1,
            GUICMD_OPEN = 2,
            GUICMD_CLOSE = 3,
            GUICMD_ADMINISTRATION = 4,
            GUICMD_INJECTED_ADMIN_CANCEL = 5,
            GUICMD_TRANSACTION = 6,
            GUICMD_SENDDATA = 7,
            GUICMD_TRANSFER_CARDDATA = 8,
            GUICMD_BIB_TRANSACTION = 9,
            GUICMD_BIB_ADMINISTRATION = 10,
            GUICMD_ITU_HANDSHAKE = 11,
            GUICMD_INIT_PAY_AT_TABLE = 12,
            GUICMD_INJECTED_ECR_MSG = 13,
        }
        /// <summary>
        /// Read-only from outside; the constructors are the only place that sets _Cmd.
        /// </summary>
        internal enCommand Cmd { get { return _Cmd; } }
        int _AdminCode;
        public int AdminCode { get { return _AdminCode; } set { _AdminCode = value; } }
        enCommand _Cmd;
        public string OperID;
        /// <summary>
        /// Type1 to Type3 pair with Amount1 to Amount3 by number. The class does not check them, so
        /// pairs that are never set keep their default of zero.
        /// </summary>
        public int Type1;
        public int Amount1;
        public int Type2;
        public int Amount2;
        public int Type3;
        public int Amount3;
        public string Data;
        public string ArticleDetails;
        public byte TrackType;
        public string TrackData;
        public string PaymentConditionCode;
        public string bibData;
        public int bibAmount;
        public string AuthCode;
        public string OptionalData;
        public string PayAtTableTitle { get; set; }
        public string[] PayAtTableFeatures { get; set; }

        /// <summary>
        /// Returns the name used when this message is logged. GUICMD_INVALID has no case here, so
        /// it reaches the default branch and the method returns null. Callers must allow for a
        /// null name.
        /// </summary>
        internal override string GetName()
        {
            string name = null;
            // Labels are not uniform: some use the "GUI_" prefix and others the full "GUICMD_"
            // form, so log searches must allow for both.
            switch (Cmd)
            {
                case enCommand.GUICMD_OPEN:
                    name = "GUI_OPEN";
                    break;
                case enCommand.GUICMD_CLOSE:
                    name = "GUICMD_CLOSE";
                    break;
                case enCommand.GUICMD_OPEN_REQUEST:
                    name = "GUI_OPEN_REQUEST";
                    break;
                case enCommand.GUICMD_ADMINISTRATION:
                    name = "GUI_ADMINISTRATION";
                    break;
                case enCommand.GUICMD_TRANSACTION:
                    name = "GUI_TRANSACTION";
                    break;
                case enCommand.GUICMD_SENDDATA:
                    name = "GUI_SENDDATA";
                    break;
                case enCommand.GUICMD_INTERNAL_RESEND:
                    name = "GUI_INTERNAL_RESEND";
                    break;
                case enCommand.GUICMD_TRANSFER_CARDDATA:
                    name = "GUICMD_TRANSFER_CARDDATA";
                    break;
                case enCommand.GUICMD_INJECTED_ADMIN_CANCEL:
                    name = "GUICMD_INJECTED_ADMIN_CANCEL";
                    break;
                case enCommand.GUICMD_BIB_ADMINISTRATION:
                    name = "GUICMD_BIB_ADMINISTRATION";
                    break;
                case enCommand.GUICMD_BIB_TRANSACTION:
                    name = "GUICMD_BIB_TRANSACTION";
                    break;
                case enCommand.GUICMD_ITU_HANDSHAKE:
                    name = "GUICMD_ITU_HANDSHAKE";
                    break;
                case enCommand.GUICMD_INJECTED_ECR_MSG:
                    name = "GUICMD_INJECTED_ECR_MSG";
                    break;
                case enCommand.GUICMD_INIT_PAY_AT_TABLE:
                    name = "GUICMD_INIT_PAY_AT_TABLE";
                    break;
                default:
                    Error.Fatal("unknown gui cmd");
                    break;
            }
            return name;
        }

        /// <summary>
        /// Leaves _Cmd at its default of zero, which is GUICMD_INTERNAL_RESEND rather than
        /// GUICMD_INVALID. Such an object therefore names itself "GUI_INTERNAL_RESEND".
        /// </summary>
        internal GuiCommand()
            : base(Message.Type.GUI_COMMAND)
        {
        }
        /// <summary>
        /// Any enCommand value is stored as given, including GUICMD_INVALID or an undefined number
        /// cast to the enum.
        /// </summary>
        internal GuiCommand(enCommand enCmd)
            : base(Message.Type.GUI_COMMAND)
        {
            _Cmd = enCmd;
        }
    }
}
