/*
 * Two-lane message queue: ordinary messages wait in a blocking FIFO, while messages sent with
 * placeFirst go to a separate priority queue that receivers check first. A priority send cancels
 * the shared token, so a receiver blocked on the FIFO wakes up, takes the priority message and
 * installs a fresh token source. Receive turns a timeout or a null result into a TIMEOUT message,
 * so a normal return always leaves a non-null message.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;




namespace FENSAREX.BAXI
{
    internal class MessageQueueNets : IDisposable
    {
        public string Name { get; set; }
        private readonly BlockingCollection<Message> _list = new BlockingCollection<Message>(new ConcurrentQueue<Message>());
        private readonly ConcurrentQueue<Message> _priority = new ConcurrentQueue<Message>();
        private CancellationTokenSource _mCancelTokenSrc = null;
        /// <summary>
        /// Number of threads currently inside TryTake; Dispose waits for it to reach zero before
        /// disposing the collection.
        /// </summary>
        private int _receiving;

        public MessageQueueNets(string name)
        {
            Name = name;
            _mCancelTokenSrc = new CancellationTokenSource();
        }

        public int NumberOfMessagesInQueue()
        {
            return (_list.Count + _priority.Count);
        }

        public void Send(Message msg, bool placeFirst)
        {
            if (placeFirst)
            {
                _priority.Enqueue(msg);

                // Wakes a receiver blocked in TryTake. If none is waiting, the token stays
                // cancelled until the next FIFO wait throws at once and the catch below replaces
                // the source.
                _mCancelTokenSrc.Cancel();

            }
            else
            {
                _list.Add(msg);
            }
        }

        private bool GetMessage(ref Message msg, int timeout)
        {
            bool status = true;

            // The count check and the dequeue are separate steps, so another receiver may empty
            // the lane in between; TryDequeue then returns false and Receive reports a timeout.
            if (_priority.Count > 0)
            {
                status = _priority.TryDequeue(out msg);

            }
            else
            {
                Interlocked.Increment(ref _receiving);
                try
                {
                    status = _list.TryTake(out msg, timeout, _mCancelTokenSrc.Token);
                }
                catch (OperationCanceledException)
                {
                    // Hier kommt man hin, wenn das Tocken zurückgesetzt wurde. D.h. eine neue Nachricht wurde mit prio eingereiht                  

                    if (_priority.Count > 0)
                    {
                        status = _priority.TryDequeue(out msg);

                    }

                    // A cancelled source cannot be reset, so it is replaced here; without this,
                    // every later wait would throw immediately.
                    _mCancelTokenSrc = new CancellationTokenSource();
                }
                finally
                {
                    Interlocked.Decrement(ref _receiving);
                }
            }

            return (status);
        }

        public void Receive(string receiver, ref Message msg, int timeoutMs)
        {

            if (!GetMessage(ref msg, timeoutMs) || msg == null)
            {
                msg = new Message(Message.Type.TIMEOUT);
            }

        }
        public void CancelReceiving()
        {
            _mCancelTokenSrc.Cancel();

        }

        /// <summary>
        /// Adding is completed first, which wakes a waiting receiver, and the blocking collection
        /// is disposed once no receiver is inside it; then the priority lane is drained and the
        /// token source is cancelled and released.
        /// </summary>
        public void Dispose()
        {
            _list.CompleteAdding();
            SpinWait.SpinUntil(() => Volatile.Read(ref _receiving) == 0);
            _list.Dispose();

            Message res;
            do
            {
            }
            while (_priority.TryDequeue(out res) == true);

            CancelReceiving();

            _mCancelTokenSrc.Dispose();
        }
    }
}
