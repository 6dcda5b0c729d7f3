/*
 * Carries the answer to a GUI command as a GUI_COMMAND_RESP message. It holds a Status fixed at
 * construction, either ACCEPT or one of five rejection reasons, which GetName turns into a log
 * label.
 */
using System;


namespace FENSAREX.BAXI
{
   class GuiCommandResp : Message
    {
        internal enum Status
        {
            ACCEPT = 0,
            REJECT_BUSY_WITH_REQ = 1,
            REJECT = 2,
            REJECT_CLOSED = 3,
            REJECT_BUSY_WITH_ADM = 4,
            REJECT_PARAM = 5
        }

        private Status _status;
        internal Status status { get { return _status; } }
        

        internal override string GetName()
        {
            string name = null;
            // A Status outside 0 to 5 can only come from a cast from an int. It reaches the
            // default branch, and the method returns null.
            switch (status)
            {
                case Status.ACCEPT:
                    name = "GUI_RESP ACCEPT";
                    break;
                case Status.REJECT:
                    name = "GUI_RESP REJECT";
                    break;
                case Status.REJECT_BUSY_WITH_REQ:
                    name = "GUI_RESP BUSY";
                    break;
                case Status.REJECT_CLOSED:
                    name = "GUI_RESP_CLOSED";
                    break;
                case Status.REJECT_BUSY_WITH_ADM:
                    name = "GUI_RESP_ITU_BUSY_WITH_ADM";
                    break;
                case Status.REJECT_PARAM:
                    name = "GUI_RESP_REJECT_PARAM";
                    break;
                default:
                    Error.Fatal("unknown GuiCommandResp status");
                    break;
            }
            return name;
        }

        /// <summary>
        /// The status is stored unchecked and cannot change afterwards, since the class has no
        /// setter for it.
        /// </summary>
        public GuiCommandResp(Status status)
            : base(Message.Type.GUI_COMMAND_RESP)
        {
            _status = status;
        }
    }
}
