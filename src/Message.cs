/*
 * Defines the common base for every item passed through the message queues. It holds a Type tag
 * that receivers switch on, a UsrMsgType that subclasses may set, and a wide set of virtual
 * accessors. Receivers read MsgType first, cast to the concrete subclass, and call only the
 * accessors that subclass overrides. Apart from GetName and IsFormatOK, every base accessor throws
 * NotImplementedException, so calling one on a message that does not override it fails at run time
 * instead of returning a default.
 */
namespace FENSAREX.BAXI
{
    /// <summary>
    /// The base class for all messages, either system internal or external between 
    /// the Baxi Library and the environment (ECR/Boekhoud-/VoorraadSyteem)
    /// </summary>
    class Message
    {
        // The types of messages that this system allows:
        // INITIALISATIONS, the initialisation of various system components. Type and meaning of funcionality 
        //                  over more than one component different, 
        //                  but related frames, so grouped here in the enumeration.
        // TIMEOUT,         a timeout mainly associated with control of serial / network routines. Not yet used
        // DATA,            where the system responds to a command, either in request or response contect.
        // DFS13_FRAME    a fully constructed DFS 13 frame.
        // GUI_COMMAND   where the system is to respond to a requested user command.
        // GUI_COMMAND_RESP where the system is to respond to a command it creates itself.
        // CONTROL_COMMAND where a signal is given that an asynchronous component has come to a EOT 
        public enum Type
        {
            /// <summary>
            /// Members take implicit values from 0 in declaration order (TIMEOUT 0, DATA 1 and so
            /// on), so inserting a member renumbers all those after it.
            /// </summary>
            TIMEOUT,
            DATA,              // Mainly incoming data from the front end as well as from the back end
            DFS13_FRAME,     // A fully constructed DFS 13 frame
            GUI_COMMAND,    // A command received from the Via Ecr (dotnetsrc.cs)
            GUI_COMMAND_RESP,// A command response send back to Via (dotnetsrc)
            CONTROL_COMMAND,// A command to control the (thread) engine 
            LOG_COMMAND,    // A log command, from thread to Main.cs, to write some log information to file


            // Frames that Finite State DFS13 Protocol Handler switches on
            LINK_LAYER_CONTROL,
            LINK_LAYER_ERROR,

            /// <summary>
            /// HostSM handles CLOSE by closing its host socket.
            /// </summary>
            CLOSE,              // These messages are used to take care of proper exit
            //INITIALISATIONS
            OPEN_HOST,
            SEND_HOST_HANDLE,
            SEND_ENTIRE_HOST_RESPONSE,          // Complete frame from Host.
            SEND_PARTIAL_HOST_RESPONSE,         // Partial frame, as indicated by Host
            SEND_MORE_DATA_FROM_HOST,           // Partial frame, send control character to ReqMore
            REQUEST_MORE_DATA_FROM_ITU,         // Partial frame, transmitting to the Host still ongoing.

            /// <summary>
            /// Errors that are reported back by DFS 13 Protocol handler
            /// These errors actually implement the Standard response definition
            /// </summary>
            SEND_ERROR_MESSAGE,
            SEND_DISCONNECT_HOST_RESPONSE,
        }

        ///<summary>
        /// Enumeration for User messages, only used to generate the Print output, Display output and Local Mode request.
        ///</summary>
        public enum UsrMsgType
        {
            /// <summary>
            /// UNKNOWN is 0, so it is also the value _usrMsgType holds until a subclass or
            /// UserMessageType sets it.
            /// </summary>
            UNKNOWN,
            PRINT_TEXT,
            DISPLAY_TEXT,
            LOCAL_MODE,
            SEND_DATA,

            SRR_TLD,
            SRR,
            STANDARD_RESPONSE,
            TERMINAL_READY,
            /// <summary>
            /// HostSM tags its control reports to the controller with ERROR.
            /// </summary>
            ERROR,
            LAST_FINANCIAL_RESULT,
            SOCKET_CLIENT_CONNECTED,

            BARCODE_READER_TEXT,

            /// <summary>
            /// Independent of Type.CLOSE; a message carries both a Type and a UsrMsgType, and the
            /// two are set separately.
            /// </summary>
            CLOSE,
        }
        /// <summary>
        /// Set by the constructor; MsgType can read or replace it.
        /// </summary>
        private Type _msgType;              // The full list of message types.
        /// <summary>
        /// Protected so subclasses can assign it directly; it starts at UNKNOWN.
        /// </summary>
        protected UsrMsgType _usrMsgType;   // additional list of user operation types.


        /// <summary>
        /// Name of the message, overridden by the derived messages.
        /// </summary>
        internal virtual string GetName()
        {
                // Subclasses return their own name; LogCommand, for example, returns
                // "LOG_COMMAND".
                return ("virtual Message");
        }
        /// <summary>
        /// Mostly used on DataReceived (messages from the ECR) 
        /// Print text, or Display text implement this function
        /// </summary>
        internal virtual string GetReceivedData()
        {
            // Throws unless overridden, so callers must know the concrete type before calling.
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Mostly used on DataReceived (messages from the ECR)
        /// Print text, or Display text implement this function
        /// </summary>
        internal virtual string GetPrintText()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetDisplayText()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetDisplayTextSourceID()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetDisplayTextID()
        {
            throw new System.NotImplementedException();
        }
        internal virtual bool IsFormatOK()
        {
            // Unlike the other accessors this defaults to true, so message types with no format
            // rule always pass.
            return (true);
        }
        /// <summary>
        /// The GetLM accessors read fields of a local mode result. Each throws here and returns
        /// data only on a subclass that overrides it.
        /// </summary>
        internal virtual int GetLMResult()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetLMAccumulatorUpdate()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// The base version throws whatever issIdLen is passed.
        /// </summary>
        internal virtual int GetLMIssuer(int issIdLen)
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLMResultData()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// A caller holding a Message reference gets issIdLen 2 when it omits the argument, because
        /// C# takes default values from the declared type at the call site.
        /// </summary>
        internal virtual string GetLMTruncatedPan(int issIdLen=2)
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLMTimeStamp()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetLMVerificationMethod()
        {
            throw new System.NotImplementedException();
        }
        ///<summary>
        /// Most often reported for X and Z actions
        ///</summary>
        internal virtual string GetLMSessionNumber()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLMStanAuth()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Most often reported for transactions.
        /// </summary>
        internal virtual string GetLMSequenceNumber()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Most often reported if the transaction is interrupted.
        /// </summary>
        internal virtual int GetLMTotalAmount()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetLMRejectionSource()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLMRejectionReason()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetLMTipAmount()
        {
            throw new System.NotImplementedException();
        }
        internal virtual int GetLMSurchargeAmount()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// The GetLM_ accessors follow the same rule: they throw here and return data only on
        /// overriding subclasses.
        /// </summary>
        internal virtual string GetLM_TerminalID()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_AcquirerMerchantID()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Most often reported for transactions.
        /// </summary>
        internal virtual string GetLM_CardIssuerName()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_ResponseCode()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Most often reported for transactions.
        /// </summary>
        internal virtual string GetLM_TCC()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_AID()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_TVR()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_TSI()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_ATC()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_AED()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_IAC()
        {
            throw new System.NotImplementedException();
        }
        ///<summary>
        ///End tag: 0xDF2C
        /// Most often reported for X and Z actions
        ///</summary>
        internal virtual string GetLM_OrganisationNumber()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_BankAgent()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// DF 2E
        /// Appears when status is FIN (Payment completed).
        /// </summary>
        internal virtual string GetLM_EncryptedPAN()
        {
            throw new System.NotImplementedException();
        }
        ///<summary>
        /// DF19
        /// Appears when status is FIN (Payment completed).
        /// </summary>
        internal virtual string GetLM_AccountType()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// DF34
        /// Appears when status is FIN (Payment completed).
        /// </summary>
        internal virtual string GetLM_OptionalData()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// DF37
        /// </summary>
        internal virtual string GetLM_XZCounter()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_TransactionType()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_PAR()
        {
            throw new System.NotImplementedException();
        }
        internal virtual string GetLM_ProductType()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Byte-array data has no base default either.
        /// </summary>
        internal virtual byte[] GetTerminalDeviceData()
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// The base version throws for every tldTag.
        /// </summary>
        internal virtual string GetTLDEntryAsString(byte []tldTag)
        {
            throw new System.NotImplementedException();
        }

        internal virtual string GetStdRspCodeString()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// LogCommand overrides this to return its stored text.
        /// </summary>
        internal virtual string GetLogText()
        {
            throw new System.NotImplementedException();
        }

        internal virtual string GetBarcodeReaderText()
        {
            throw new System.NotImplementedException();
        }

        internal virtual string GetSRROptionalData()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Only the Type is set here; UserMessageType stays UNKNOWN until assigned.
        /// </summary>
        public Message(Type type)
        {
            _msgType = type;
        }

        internal UsrMsgType UserMessageType
        {
            get { return _usrMsgType; }
            // The public setter lets code outside the subclass retag the user type after
            // construction.
            set { _usrMsgType = value; }
        }

        /// <summary>
        /// Type of Message.
        /// </summary>
        internal Type MsgType
        {
            get { return _msgType; }
            // The setter lets a message be retagged after construction, which changes the case
            // that receivers such as the HostSM loop take when they switch on it.
            set { _msgType = value; }
        }


    }
}
