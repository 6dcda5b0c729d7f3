/*
 * Drives one phone-based payment over a BlueAccess link and the AgnesHost backend. Init loads
 * timeouts, starts AgnesHost and BlueAccess, and blocks until OnInitSuccess or OnInitError signals
 * autoEventInit. Pay then blocks the caller until the phone's init message arrives through
 * OnBlueEventReceived and HandleDataFromMobile, which sends merchant information and signals
 * autoEventReadyToPay; Pay then sends the payment request with a fresh transaction ID. The phone's
 * process-payment reply becomes an asynchronous host payment, whose success or failure callback
 * tells the phone, ends the link session and raises OnSuccess or OnAPFailure. Four one-shot timers
 * guard the waits and raise OnAPError when they expire.
 */
using System;
using System.Text;
using System.IO;
using System.Timers;

using eu.nets.BlueAccess;
using eu.nets.BlueAccess.BlueAccessLibrary;
using eu.nets.AgnesHost;
using System.Threading;
using Timer = System.Timers.Timer;


namespace FENSAREX.BAXI
{

    class AlternativePayment
    {
        private AgnesHost agnes = new AgnesHost();
        /// <summary>
        /// Static, so every instance shares these two events; each is set from a callback thread
        /// and waited on by Init or Pay, and an AutoResetEvent releases one wait and then clears
        /// itself.
        /// </summary>
        static AutoResetEvent autoEventReadyToPay = new System.Threading.AutoResetEvent(false);
        static AutoResetEvent autoEventInit = new System.Threading.AutoResetEvent(false);
        private FileAccess _fileAccess;

        public delegate void ErrorEventHandler(object sender, Boolean success);
        public delegate void OutputEventHandler(object sender, PaymentSuccessEventArgs result);
        public delegate void PaymentFailureEventHandler(object sender, PaymentFailureEventArgs error);      

        internal event ErrorEventHandler OnAPError;
        internal event OutputEventHandler OnSuccess;
        internal event PaymentFailureEventHandler OnAPFailure;

        String currency = "NOK";

        String orderNbr = "123456";
        String Amount = "";
        String transactionID;
        MerchantInformation merchantInfo;
        /// <summary>
        /// True from Pay until the host payment is invoked; EndSession only tears down the link
        /// while this is true.
        /// </summary>
        private bool bCancelOK;

        private Timer tmrDeviceTimeout =new Timer();
        private Timer tmrConsumerNonResponseTimeout=new Timer();
        private Timer tmrHostNonResponseTimeout=new Timer();
        private Timer tmrAlternativePaymentTimeout = new Timer();

        internal enum AlternativePaymentStates
        {
            InitBA_OK,
            InitBA_NOK,
            InitAgnesSession_OK,
            PaymentOK,
            PaymentNOK,
            Error
        }

        /// <summary>
        /// An unassigned enum field holds its zero value, so this starts as InitBA_OK, the first
        /// member; the init callbacks overwrite it before they signal autoEventInit.
        /// </summary>
        AlternativePaymentStates PaymentState;

        internal AlternativePayment(FileAccess fileAccess)
        {
            _fileAccess = fileAccess;

            agnes.InitSuccess +=
                new EventHandler<InitSuccessEventArgs>(this.OnInitSuccess);
            agnes.InitFailure += 
                new EventHandler<InitFailureEventArgs>(this.OnInitError);

            agnes.PaymentSuccess += 
                new EventHandler<PaymentSuccessEventArgs>(this.OnPaymentSuccess);
            agnes.PaymentFailure += 
                new EventHandler<PaymentFailureEventArgs>(this.OnPaymentFailure);

            agnes.BlueEventHandler += 
                new EventHandler<BlueEventArgs>(this.OnBlueEventReceived);

            // Values are milliseconds written straight into the timers' Interval through the
            // properties at the bottom; HandleTimeouts may later replace them with values from
            // AgnesHost.
            DeviceTimeout = 10000; // Defaults
            NonResponseTimeout = 50000; // Defaults
            HostNonResponseTimeout = 10000;
            AlternativePaymentTimeout = 55000; // Defaults
            // These four timers fire once per Start. Their Elapsed handlers only raise OnAPError.
            tmrDeviceTimeout.AutoReset = false; 
            tmrConsumerNonResponseTimeout.AutoReset = false;
            tmrHostNonResponseTimeout.AutoReset = false;
            tmrAlternativePaymentTimeout.AutoReset = false;
            tmrDeviceTimeout.Elapsed += 
                new ElapsedEventHandler(this.tmrDeviceTimeout_Elapsed);
            tmrConsumerNonResponseTimeout.Elapsed += 
                new ElapsedEventHandler(this.tmrNonResponseTimeout_Elapsed);
            tmrHostNonResponseTimeout.Elapsed +=
                new ElapsedEventHandler(this.tmrHostNonResponseTimeout_Elapsed);
            tmrAlternativePaymentTimeout.Elapsed += 
                new ElapsedEventHandler(this.tmrAlternativePaymentTimeout_Elapsed);

        }

        /// <summary>
        /// Returns true only when both init calls succeed and OnInitSuccess parses the merchant
        /// information within 5000 ms; a false init call, a missed signal, InitBA_NOK or an
        /// exception all give false, and exceptions are logged.
        /// </summary>
        internal bool Init(String MerchantID, String Token, string merchant_url, string port, 
            string payment_url, string CurrencyCode)
        {
            try
            {
                HandleTimeouts();
                currency = CurrencyCode;
                bool ret = agnes.InitAgnes(MerchantID, Token, 
                    merchant_url, port, payment_url);
                if (!ret)
                    return false;
                ret = agnes.InitBA();
                if (!ret)
                    return false;
                // The callbacks set PaymentState before they set the event, so the check below
                // sees the result of the init that just finished.
                if(!autoEventInit.WaitOne(5000))   // Wait for Init process to be finished
                    return false;

                if (PaymentState == AlternativePaymentStates.InitBA_OK)
                    return true;
            }
            catch (Exception ex)
            {
                _fileAccess.WriteToLog(enTraceLevel.LOG_ERR, ex.ToString(), false);
            }
            return false;
        }

        /// <summary>
        /// AgnesHost exposes the timeouts as strings; each one that parses as an integer replaces
        /// the current value, and one that fails to parse leaves it. Setting Interval to zero or
        /// less throws, which the catch logs, and the timeouts after it in this order then stay
        /// unchanged.
        /// </summary>
        internal void HandleTimeouts()
        {
            int timeout;
            try
            {
                if (Int32.TryParse(agnes.DeviceTimeout, out timeout))
                    DeviceTimeout = timeout;
                if (Int32.TryParse(agnes.HostNonResponseTimeout, out timeout))
                HostNonResponseTimeout = timeout;
                if (Int32.TryParse(agnes.AlternativePaymentTimeout, out timeout))
                    AlternativePaymentTimeout = timeout;
                if (Int32.TryParse(agnes.NonResponseTimeout, out timeout))
                    NonResponseTimeout = timeout;
            }
            catch (Exception e)
            {

                _fileAccess.WriteToLog(enTraceLevel.LOG_ERR, e.ToString(), false);
            }

        }

        /// <summary>
        /// Blocks the calling thread while the phone connects, so it belongs after a successful
        /// Init; the overall payment timer keeps running after Pay returns and stops only on a
        /// payment result or in EndSession.
        /// </summary>
        internal void Pay(String amount)
        {
            Amount = amount;

            bCancelOK = true;
            tmrAlternativePaymentTimeout.Start();
            
            agnes.blueaccess.SetState(eu.nets.BlueAccess.BlueAccessLibrary.State.STATE_AWAITING_CONNECTION);

            // Waits five seconds less than the overall timeout, e.g. 55000 gives 50000 ms.
            // AlternativePaymentTimeout should exceed 5000: exactly 5000 gives a zero wait that
            // returns at once unless already signalled, 4999 gives -1, an endless wait, and lower
            // values make WaitOne throw.
            if (autoEventReadyToPay.WaitOne(AlternativePaymentTimeout - 5000) )
            {
                // With any other state, nothing is sent and the consumer timer is not started, so
                // only the overall timer is left to end the attempt.
                if (PaymentState == AlternativePaymentStates.InitAgnesSession_OK)
                {
                    GenerateTransactionID();
                    // The display text comes from FormatAmountString, and the raw amount string is
                    // passed as well; transactionID is later compared with the one in the phone's
                    // process-payment message.
                    OnNewPaymentMessage new_payment = new OnNewPaymentMessage(FormatAmountString(amount, currency), 
                        amount, currency, transactionID);
                    Console.WriteLine("request: " + new_payment.ToJSON());
                    SendMessageToMobile(Encoding.UTF8.GetBytes(new_payment.ToJSON()));
                    tmrConsumerNonResponseTimeout.Start();
                }
            }
            else
            {
                autoEventReadyToPay.Reset();
                _fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, "autoEventReadyToPay Timeout", false);
            }
            // Clears any signal that arrived after the wait ended, so the next Pay cannot pass its
            // wait on a leftover one.
            autoEventReadyToPay.Reset();
        }

        /// <summary>
        /// Treats the input as an amount in hundredths: "12345" with NOK gives "Kr 123.45 (NOK)",
        /// and any other code gets the "$?" prefix, e.g. "$? 123.45 (USD)". Input that
        /// Convert.ToUInt64 rejects, such as "12.5" or "-1", is printed, and the amount stays at
        /// 100, shown as 1.00.
        /// </summary>
        private string FormatAmountString(String amountString, String currency)
        {
            UInt64 amountInt = 100;

            string currencyString = "Kr";
            if (!currency.Equals("NOK"))
                currencyString = "$?";

            try
            {
                amountInt = Convert.ToUInt64(amountString);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
                        
            double doubleAmount = ((double)amountInt) / 100;

            // F2 always shows two decimals and uses the current culture's decimal separator, so
            // under a culture with a comma separator 123.45 prints as 123,45.
            String amString = doubleAmount.ToString("F2");

            return currencyString + " " + amString + " (" + currency + ")";
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, e.g. {0x0A, 0xFF} gives "0aff"; it is used
        /// only to log the EV_VERSION payload.
        /// </summary>
        private string ByteArrayToString(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Sets the idle colour and the colour shown while a phone is connected; it is called after
        /// a successful init and after every ended session.
        /// </summary>
        private void SetupBAColors()
        {
            agnes.blueaccess.SetColor(new Color(0, 0, 50), ColorEffect.COLOR_EFFECT_BREATHE,
                2000);

            agnes.blueaccess.SetConnectionColor(new Color(0, 50, 0), 
                ColorEffect.COLOR_EFFECT_BREATHE, 2000);

        }

        /// <summary>
        /// Called when the phone cancels; it sets the same colours and effects as SetupBAColors.
        /// </summary>
        private void SetBADefaultColors()
        {
            agnes.blueaccess.SetColor(new Color(0, 0, 50), ColorEffect.COLOR_EFFECT_BREATHE,
                2000);

            agnes.blueaccess.SetConnectionColor(new Color(0, 50, 0), 
                ColorEffect.COLOR_EFFECT_BREATHE, 2000);
        }

        /// <summary>
        /// Lets the caller abort a payment before the phone's process-payment message is accepted.
        /// Once that message is accepted, bCancelOK is false and this does nothing, so the host
        /// result decides the outcome. It ends the link with reason 1 and stops all four timers so
        /// that none of them raises OnAPError later.
        /// </summary>
        internal void EndSession()
        {
            if (bCancelOK)
            {
                autoEventReadyToPay.Reset();
                EndBASession(1);
                tmrAlternativePaymentTimeout.Stop();
                tmrConsumerNonResponseTimeout.Stop();
                tmrHostNonResponseTimeout.Stop();
                tmrDeviceTimeout.Stop();
            }
        }

        /// <summary>
        /// Sends a one-byte reason code, then suspends the link and resets its colours. The class
        /// passes 1 on cancel and failure, 3 on success, and the phone's own byte on an end-session
        /// request.
        /// </summary>
        private void EndBASession(byte reasoncode)
        {
            byte[] cmd = new byte[1];
            cmd[0] = reasoncode;

            agnes.blueaccess.SendEndSession(cmd);
            agnes.blueaccess.SetState(eu.nets.BlueAccess.BlueAccessLibrary.State.STATE_SUSPEND);

            SetupBAColors();
        }

        internal void CloseAgnes()
        {
            agnes.Close();
        }

        private void HandleWriteCompleteEvent()
        {
        }

        /// <summary>
        /// Decodes the payload as UTF-8 JSON and dispatches on the exact runtime type of the parsed
        /// message, so a subclass of a listed type would match no branch and be ignored. It runs on
        /// the thread that raises BlueEventHandler and hands the init result to the blocked Pay
        /// through autoEventReadyToPay.
        /// </summary>
        private void HandleDataFromMobile(BlueEvent ev)
        {
            // Only the EV_DATA case of OnBlueEventReceived calls this, so the check holds unless a
            // new caller passes another event type.
            if (BlueEvent.EventType.EV_DATA != ev.eventType)
                throw new Exception("HandleDataFromMobile: assert");

            String json = System.Text.Encoding.UTF8.GetString(ev.data);

            IncomingMobileMessage incomingMessage = null;

            try
            {
                incomingMessage = IncomingMobileMessage.Create(json);
            }
            catch (Exception e)
            {
                Console.WriteLine("Invalid message received from phone, cancelling transaction: " + e.ToString());
                // A message that cannot be parsed cancels the phone session. Because
                // incomingMessage stays null, the method then returns below.
                agnes.blueaccess.SendCancel();
            }
            
            if (incomingMessage == null)
            {
                Console.WriteLine("HandleDataFromMobile: unable to parse json from mobile device");
                return;
            }
            // The phone's first message. Stopping the device timer ends the wait that began with
            // EV_START_SESSION_REQUEST, and the merchant information parsed during Init is sent
            // back before Pay is released.
            if (incomingMessage.GetType() == typeof(IncomingMobileInitMessage))
            {
                tmrDeviceTimeout.Stop();
                OnSessionStartMessage session = new OnSessionStartMessage(merchantInfo);
                Console.WriteLine("Sending OnSessionStart to mobile : " + session.ToJSON());
                SendMessageToMobile(Encoding.UTF8.GetBytes(session.ToJSON()));
            
                // Must be assigned before Set, because Pay reads PaymentState as soon as its wait
                // returns.
                PaymentState = AlternativePaymentStates.InitAgnesSession_OK;
                Console.WriteLine("autoEventReadyToPay.Set");
                autoEventReadyToPay.Set();
            }
            else if (incomingMessage.GetType() == typeof(IncomingSetDataMessage))
            {
                IncomingSetDataMessage setData = (IncomingSetDataMessage)incomingMessage;
                Console.WriteLine("Incoming SetData message");

                // Every SetData is acknowledged as SUCCESS with its own Id; the payload itself is
                // not stored.
                OnSetData setdataMsg = new OnSetData(setData.Id, "SUCCESS", "");
                Console.WriteLine("OnSetData?: " + setdataMsg.ToJSON());
                agnes.blueaccess.SendData(Encoding.UTF8.GetBytes(setdataMsg.ToJSON()));
            }
            else if (incomingMessage.GetType() == typeof(IncomingProcessPaymentMessage))
            {
                IncomingProcessPaymentMessage processPaymentMsg = (IncomingProcessPaymentMessage)incomingMessage;
                tmrConsumerNonResponseTimeout.Stop();

                // A message for another transaction is dropped after the consumer timer has
                // already been stopped, so only the overall payment timer is left to end the
                // session.
                if (!processPaymentMsg.TransactionId.Equals(transactionID))
                {
                    Console.WriteLine("TransactionID from phone mismatch with our version");
                    return;
                }

                PaymentRequest paymentRequest = new PaymentRequest();
                paymentRequest.OrderNumber = orderNbr;
                paymentRequest.CurrencyCode = currency;
                paymentRequest.TransactionID = transactionID;
                paymentRequest.Amount = Amount;
                paymentRequest.WalletProviderId = processPaymentMsg.WalletProviderId;
                paymentRequest.cryptogramKeyIndex = processPaymentMsg.cryptogramKeyIndex;
                paymentRequest.cryptogramData = processPaymentMsg.cryptogramData;
                Console.WriteLine("Invoking payment");
                // From here on EndSession does nothing; the host timer runs until OnPaymentSuccess
                // or OnPaymentFailure stops it.
                bCancelOK = false;
                tmrHostNonResponseTimeout.Start();
                
                // When the call returns false, only a console line is written; the host timer
                // started above still runs and raises OnAPError when it expires.
                if (!agnes.InvokePaymentAsync(paymentRequest))
                {
                    Console.WriteLine("InvokePaymentAsync failed, already in progress?");
                }
            }
        }

        /// <summary>
        /// Guid.ToString gives 36 characters with four dashes, and removing them leaves 32 hex
        /// digits, e.g. "3f2504e0-4f89-11d3-9a0c-0305e82c3301" becomes
        /// "3f2504e04f8911d39a0c0305e82c3301".
        /// </summary>
        private void GenerateTransactionID()
        {
            String newGuid = Guid.NewGuid().ToString();
            newGuid = newGuid.Replace("-", "");

            transactionID = newGuid;
        }

        private void SendMessageToMobile(byte[] msg)
        {
            agnes.blueaccess.SendData(msg);
        }

        /// <summary>
        /// Central handler for the link's events. Errors, timeouts, cancels, end-session requests
        /// and unknown types all raise OnAPError with false. Invoke is called on the event
        /// directly, so a handler must be attached before the link can deliver events.
        /// </summary>
        private void OnBlueEventReceived(Object source, BlueEventArgs args)
        {
            BlueEvent ev = args.blueEvent;
            switch (ev.eventType)
            {
                case BlueEvent.EventType.EV_CONTINUE:
                    Console.WriteLine("BlueEvent: EV_CONTINUE");
                    break;

                case BlueEvent.EventType.EV_WRITE_COMPLETE:
                    Console.WriteLine("BlueEvent: EV_WRITE_COMPLETE");
                    HandleWriteCompleteEvent();
                    break;

                case BlueEvent.EventType.EV_VERSION:
                    Console.WriteLine("BlueEvent: EV_VERSION - " + ByteArrayToString(ev.data));
                    break;

                case BlueEvent.EventType.EV_CANCELLED:
                    OnAPError.Invoke(this, false);
                    SetBADefaultColors();
                    Console.WriteLine("BlueEvent: EV_CANCELLED");
                    break;

                case BlueEvent.EventType.EV_DATA:
                    Console.WriteLine("BlueEvent: EV_DATA length: " + ev.data.Length);
                    HandleDataFromMobile(ev);
                    break;

                case BlueEvent.EventType.EV_ERROR:
                    OnAPError.Invoke(this, false);
                    Console.WriteLine("BlueEvent: EV_ERROR: " + ev.errorstring);
                    break;

                case BlueEvent.EventType.EV_TIMEOUT:
                    OnAPError.Invoke(this, false);
                    Console.WriteLine("BlueEvent: EV_TIMEOUT");
                    break;

                // Starts the device timer, which HandleDataFromMobile stops when the phone's init
                // message arrives; if no such message arrives within DeviceTimeout, OnAPError
                // fires.
                case BlueEvent.EventType.EV_START_SESSION_REQUEST:
                    Console.WriteLine("BlueEvent: EV_START_SESSION_REQUEST");
                    tmrDeviceTimeout.Start();
                    agnes.blueaccess.StartSession();
                    break;

                case BlueEvent.EventType.EV_END_SESSION_REQUEST:
                    Console.WriteLine("BlueEvent: EV_END_SESSION_REQUEST");
                    Console.WriteLine("BlueEvent: EV_DATA length: " + ev.data.Length
                        + " data: " + BitConverter.ToString(ev.data));
                    // Reads the phone's reason byte, so this case expects at least one data byte;
                    // the reset keeps a pending ready signal from releasing Pay.
                    EndBASession(ev.data[0]);
                    autoEventReadyToPay.Reset();
                    OnAPError.Invoke(this, false);
                    break;
                default:
                    OnAPError.Invoke(this, false);
                    Console.WriteLine("BlueEvent: unknown event type : " + ev.eventType);
                    break;
            }
        }

        /// <summary>
        /// Runs when AgnesHost init completes, and the merchant information kept here is later sent
        /// to the phone in OnSessionStartMessage. Either outcome sets PaymentState before releasing
        /// Init's wait.
        /// </summary>
        private void OnInitSuccess(Object sender, InitSuccessEventArgs initResult)  // Successfull agnes initialization
        {
            merchantInfo = new MerchantInformation();
            if (merchantInfo.Parse(initResult.json_reply))
            {
                string logText;
                logText = "Merchant info parsed successful:\n" + initResult.json_reply;

                _fileAccess.WriteToLog(enTraceLevel.LOG_TRACE, logText, false);
                Console.WriteLine(logText);

                SetupBAColors();

                PaymentState = AlternativePaymentStates.InitBA_OK;
            }
            else
            {
                Console.WriteLine("ERROR: Merchant info parse failure:\n" + initResult.json_reply);

                _fileAccess.WriteToLog(enTraceLevel.LOG_ERR, initResult.json_reply, false);

                PaymentState = AlternativePaymentStates.InitBA_NOK;
            }

            autoEventInit.Set();
        }

        /// <summary>
        /// Sets a distinct link colour with a 500 ms breathe and marks init as failed, so Init
        /// returns false.
        /// </summary>
        private void OnInitError(Object sender, InitFailureEventArgs errEv)  // Error in agnes initialization
        {
            string errMsg = errEv.function + " | " + errEv.errormessage +
                " | " + errEv.ex;

            Console.WriteLine("errorHandler: " + errMsg);

            _fileAccess.WriteToLog(enTraceLevel.LOG_ERR, errMsg, false);

            agnes.blueaccess.SetColor(new Color(50, 0, 0), ColorEffect.COLOR_EFFECT_BREATHE,
                500);

            PaymentState = AlternativePaymentStates.InitBA_NOK;

            autoEventInit.Set();
        }
        
        /// <summary>
        /// Stops the host timer, tells the phone, stops the overall timer and ends the link with
        /// reason 3, all before raising OnSuccess, so no timer can raise OnAPError after a success
        /// is reported.
        /// </summary>
        private void OnPaymentSuccess(Object sender, PaymentSuccessEventArgs result)
        {
            Console.WriteLine("OnPaymentSuccess: " + result.json_reply);
            tmrHostNonResponseTimeout.Stop();
            OnPaymentSuccessMessage successMessage = new OnPaymentSuccessMessage(result.json_reply);
            Console.WriteLine("Payment approved: " + successMessage.Receipt.ToString());            
            agnes.blueaccess.SendData(Encoding.UTF8.GetBytes(successMessage.ToMobileJSON()));
            tmrAlternativePaymentTimeout.Stop();
            EndBASession(3);
            PaymentState = AlternativePaymentStates.PaymentOK;
            autoEventReadyToPay.Reset();
            OnSuccess.Invoke(this, result);
        }

        /// <summary>
        /// Mirrors OnPaymentSuccess with reason code 1. error.exception is dereferenced for the log
        /// line, so the failure arguments are expected to carry an exception.
        /// </summary>
        internal void OnPaymentFailure(Object sender, PaymentFailureEventArgs error)
        {
            Console.WriteLine("OnPaymentFailure: " + error.json + "\n" + error.exception.ToString());

            _fileAccess.WriteToLog(enTraceLevel.LOG_ERR, error.json, false);

            tmrHostNonResponseTimeout.Stop();
            OnPaymentFailureMessage failureMessage = new OnPaymentFailureMessage(
                error.json, error.exception);
            agnes.blueaccess.SendData(Encoding.UTF8.GetBytes(failureMessage.ToMobileJSON()));

            tmrAlternativePaymentTimeout.Stop();
            EndBASession(1);
            PaymentState = AlternativePaymentStates.PaymentNOK;
            autoEventReadyToPay.Reset();
            OnAPFailure.Invoke(this, error);
        }

        /// <summary>
        /// These four properties read and write the timer intervals directly; the getters cast the
        /// double Interval to int.
        /// </summary>
        private int DeviceTimeout
        {
            get { return (int)tmrDeviceTimeout.Interval; }
            set { tmrDeviceTimeout.Interval = value; }
        }

        private int NonResponseTimeout
        {
            get { return (int)tmrConsumerNonResponseTimeout.Interval; }
            set { tmrConsumerNonResponseTimeout.Interval = value; }
        }

        private int HostNonResponseTimeout
        {
            get { return (int)tmrHostNonResponseTimeout.Interval; }
            set { tmrHostNonResponseTimeout.Interval = value; }
        }

        private int AlternativePaymentTimeout
        {
            get { return (int)tmrAlternativePaymentTimeout.Interval; }
            set { tmrAlternativePaymentTimeout.Interval = value; }
        }

        /// <summary>
        /// Timer handlers run on a thread-pool thread, possibly while Pay or a link callback is
        /// running. This one means the phone sent no init message within DeviceTimeout of
        /// EV_START_SESSION_REQUEST.
        /// </summary>
        private void tmrDeviceTimeout_Elapsed(Object sender, ElapsedEventArgs e)
        {
            OnAPError.Invoke(this, false);
            Console.WriteLine("tmrDeviceTimeout_Elapsed");
        }

        /// <summary>
        /// No process-payment message arrived within NonResponseTimeout after Pay sent the payment
        /// request.
        /// </summary>
        private void tmrNonResponseTimeout_Elapsed(Object sender, ElapsedEventArgs e)
        {
            OnAPError.Invoke(this, false);
            Console.WriteLine("tmrNonResponseTimeout_Elapsed");
        }

        /// <summary>
        /// No host payment result arrived within HostNonResponseTimeout after InvokePaymentAsync.
        /// </summary>
        private void tmrHostNonResponseTimeout_Elapsed(Object sender, ElapsedEventArgs e)
        {
            OnAPError.Invoke(this, false);
            Console.WriteLine("tmrNonResponseTimeout_Elapsed");
        }

        /// <summary>
        /// The whole payment started in Pay did not finish within AlternativePaymentTimeout; this
        /// timer is stopped by either payment result and by EndSession.
        /// </summary>
        private void tmrAlternativePaymentTimeout_Elapsed(Object sender, ElapsedEventArgs e)
        {
            OnAPError.Invoke(this, false);
            Console.WriteLine("tmrAlternativePaymentTimeout_Elapsed");
        }
    }
};
