/*
 * Carries one line of log text as a LOG_COMMAND message through the queues and hands it back
 * through GetLogText, overriding the base accessor that would otherwise throw.
 */
using System;
using System.Linq;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// This class sends log text from the thread to the main.cs main thread, that handles output.
    /// </summary>
    class LogCommand : Message
    {
        string _logText;
        internal LogCommand(string logText)
            : base(Message.Type.LOG_COMMAND)
        {
            _logText = logText;
        }

        internal override string GetName()
        {
            return ("LOG_COMMAND");
        }
        internal override String GetLogText()
        {
            return(_logText);
        }

    }

}
