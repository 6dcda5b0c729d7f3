/*
 * Sends an administrative cancel to a controller queue after a fixed one-second delay, without
 * blocking the caller. DelayedAdminCancel starts a new thread that sleeps, builds the GuiCommand
 * with CreateAdminAbortGuiCommandMessage, and sends it to the queue given to the constructor.
 */
using System.Threading;

namespace FENSAREX.BAXI
{
    ///<summary>
    ///
    /// This class takes care of the injection of an administrative GuiCommand after a delay.
    /// The code for the GuiCommand.enCommand object is GUICMD_INJECTED_ADMIN_CANCEL.
    /// 
    ///</summary>
    class InjectAbort
    {
        //The thread that will fire the administrative 'closeout'
        private Thread _fireAbortThread;

        //visit this QIN upon expiration of the injection delay
        private MessageQueueNets _msgQueue;

        /// <summary>
        /// Milliseconds the worker thread sleeps before sending.
        /// </summary>
        private const int DELAY_BEFORE_ADMIN_CANCEL_IN_MS = 1000;

        internal InjectAbort(MessageQueueNets queue)
        {
            _msgQueue = queue;
        }
        /// <summary>
        /// This function executes the delayed thread code.
        /// After that period the administrative injection message is written
        /// to the QIN of the Controller
        /// </summary>
        private void FireDelayedAdminCancelLoop()
        {
            //sleep before firing the abort
            Thread.Sleep(DELAY_BEFORE_ADMIN_CANCEL_IN_MS);
            // Runs on the worker thread, so the send happens about one second after
            // DelayedAdminCancel returned.
            _msgQueue.Send(CreateAdminAbortGuiCommandMessage(),false);
        }

        /// <summary>
        /// This function will create a Gui command Message and return
        /// the reference to it.
        /// </summary>
        /// <returns></returns>
        internal GuiCommand CreateAdminAbortGuiCommandMessage()
        {
            // OperID "0000" meets the four-digit rule of InputValidator.CheckOperID.
            GuiCommand adminAbort = new GuiCommand(GuiCommand.enCommand.GUICMD_INJECTED_ADMIN_CANCEL);
            adminAbort.OperID = "0000";
            adminAbort.AdminCode = (int)AdministrationFunctions.AdminCancel;
            return adminAbort;
        }

        /// <summary>
        /// This function will create the thread, and return,
        /// so that the calling thread can continue. 
        /// </summary>
        internal void DelayedAdminCancel()
        {
            // Each call starts its own thread and overwrites this field, so two calls send two
            // cancels.
            _fireAbortThread = new Thread(new ThreadStart(FireDelayedAdminCancelLoop));
            
            _fireAbortThread.Start();
        }
    }
}
