/*
 * Connects a socket to an endpoint within a time limit by running the blocking Socket.Connect on a
 * new worker thread while the calling thread waits on two events, one set on success and one on
 * failure. Connect hands the socket and endpoint to the worker through instance fields and
 * serializes calls with a lock, so one instance runs one attempt at a time. It returns 0 on
 * success, the socket error code on a socket failure, and -1 on timeout or any other failure; on
 * timeout the worker is aborted.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace FENSAREX.BAXI
{
    class SafeTcpConnect
    {
        private ManualResetEvent _connectEvent = null;
        private ManualResetEvent _connectFailedEvent = null;
        private Socket _tmpConnectSocket = null;
        private EndPoint _tmpConnectHost = null;
        /// <summary>
        /// Written by the worker before it sets the failure event, and read by Connect only after
        /// that event wakes it.
        /// </summary>
        private Int32 _tmpRetval = -1;
        private readonly Object connect_lock = new Object();

        public int Connect(Socket socket, IPEndPoint host, int timeoutInSeconds)
        {
            int retValue = -1;
            lock (connect_lock)
            {
                try
                {
                    _tmpRetval = -1;
                    _connectEvent = new ManualResetEvent(false);
                    _connectFailedEvent = new ManualResetEvent(false);

                    WaitHandle[] waitHandles = new WaitHandle[]{_connectEvent, _connectFailedEvent};

                    _tmpConnectSocket = socket;
                    _tmpConnectHost = host;

                    Thread worker = new Thread(new ThreadStart(WorkerThreadExecuteConnect));
                    worker.Start();

                    // The limit is in milliseconds, so 5 seconds waits 5000 ms and 0 checks the
                    // events once without waiting; WaitAny returns the index of the set handle, 0
                    // or 1, or WaitTimeout.
                    switch(WaitHandle.WaitAny(waitHandles, timeoutInSeconds * 1000, false))
                    {
                        case 0: retValue = 0; break;
                        // A reported error code of 0 becomes -1, so that 0 means only success.
                        case 1: retValue = _tmpRetval; if (retValue == 0) { retValue = -1; } break;
                        case WaitHandle.WaitTimeout: retValue = -1; worker.Abort(); Thread.Sleep(10); break;
                    }
                }
                catch (Exception)
                {
                    retValue = -1;
                }
                finally
                {
                    // Nulling the events keeps a late worker from signalling handles that belong
                    // to a finished call; then their handles are released.
                    ManualResetEvent connectEvent = _connectEvent, connectFailedEvent = _connectFailedEvent;
                    _connectEvent = null;
                    _connectFailedEvent = null;
                    if (connectEvent != null) connectEvent.Close();
                    if (connectFailedEvent != null) connectFailedEvent.Close();
                }
            }

            return retValue;
        }

        private void WorkerThreadExecuteConnect()
        {
            // Taken at once: a worker that outlives its call's timeout clears only its own target,
            // not the one a later call has set.
            Socket socket = _tmpConnectSocket;
            EndPoint host = _tmpConnectHost;
            try
            {
                if ((socket != null) && (host != null))
                {
                    socket.Connect(host);
                }

                if (_connectEvent != null)
                {
                    _connectEvent.Set();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (SocketException ex)
            {
                _tmpRetval = ex.ErrorCode;
                if (_connectFailedEvent != null)
                {
                    _connectFailedEvent.Set();
                }
            }
            catch (Exception)
            {
                if (_connectFailedEvent != null)
                {
                    _connectFailedEvent.Set();
                }
            }
            finally
            {
                // Each field is cleared only if it still holds this worker's value.
                Interlocked.CompareExchange(ref _tmpConnectHost, null, host);
                Interlocked.CompareExchange(ref _tmpConnectSocket, null, socket);
            }
        }
    }
}
