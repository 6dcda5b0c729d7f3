/*
 * Declares the start, main-loop and stop operations that host classes implement, plus a shared
 * settable timeout and fixed timeout and receive-buffer constants.
 */
namespace FENSAREX.BAXI
{
    public abstract class HostAbstract
    {
        protected HostAbstract()
        {

		}

        internal abstract void DoMainHostSMLoop();

        internal abstract void Stop();

        internal abstract void StartHost(int port, string ipAddress, int receiveTimeout, string profile = null);

        public static int TimeoutInMilliSeconds { get; set; }

		public const int APPLICATION_TIMEOUT = 60000;
        public const int MAX_SIZE_HOST_RECEIVE_BUF = 3072;

	}
}
