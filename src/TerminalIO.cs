using System;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Base of the transports to the terminal (TCP client, TCP listener, serial line and the
    /// delegate hand-over). The link layer writes through SendMessage; each transport posts what
    /// it receives to the low-level queue itself.
    /// </summary>
    abstract class TerminalIO : IDisposable
    {
        internal abstract bool Connect();
        internal abstract bool Disconnect();
        internal abstract bool Open(int port, int baud, string deviceString);
        internal abstract bool IsOpen();
        internal abstract bool SendMessage(byte[] buf, int length);
        internal abstract bool Close(bool bUserClose);
        public abstract void Dispose();
    }
}
