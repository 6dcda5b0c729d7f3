// Stand-in for the outside serial library JH.CommBase, written from its callers (src/NetsCommBase.cs, src/NetsSerialIO.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

namespace JH.CommBase
{
    /// <summary>
    /// Base class for a serial port driver over System.IO.Ports.SerialPort. A subclass supplies the
    /// line settings through CommSettings(); Open starts a background reader that hands every chunk
    /// read to OnRxChar, and a read failure (other than one caused by Close) to OnRxException.
    /// On Linux a pseudo-terminal (e.g. one made by socat) is driven directly, see PtyStream.
    /// </summary>
    public abstract class CommBase
    {
        /// <summary>
        /// Flow control. Only "none" is used by the callers.
        /// </summary>
        public enum Handshake
        {
            none
        }

        /// <summary>
        /// Parity: none (SetStandard) or even (the callers).
        /// </summary>
        public enum Parity
        {
            none,
            even
        }

        /// <summary>
        /// Result of IsPortAvailable.
        /// </summary>
        public enum PortStatus
        {
            absent = -1,
            unavailable = 0,
            available = 1
        }

        /// <summary>
        /// Line settings read by Open. Data bits are 8 and stop bits 1.
        /// </summary>
        public class CommBaseSettings
        {
            /// <summary>
            /// Port name, e.g. "COM1" or "/dev/ttyS0".
            /// </summary>
            public string port = "COM1";

            /// <summary>
            /// Baud rate.
            /// </summary>
            public int baudRate = 2400;

            /// <summary>
            /// Parity.
            /// </summary>
            public Parity parity = Parity.none;

            public CommBaseSettings()
            {
            }

            /// <summary>
            /// Sets port and baud rate with no parity. Handshake.none is the only flow control, so
            /// hs selects no flow control.
            /// </summary>
            public void SetStandard(string port, int baud, Handshake hs)
            {
                this.port = port;
                this.baudRate = baud;
                this.parity = Parity.none;
            }
        }

        private const int DEFAULT_READ_BUFFER_SIZE = 4096;
        private const int READ_POLL_TIMEOUT_MS = 200;
        private const int WRITE_TIMEOUT_MS = 5000;
        private const int READER_JOIN_TIMEOUT_MS = 2000;

        // Port names opened by any CommBase in this process; such a port counts as in use.
        private static readonly HashSet<string> _openPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();
        private IDisposable _portOwner;
        private Stream _stream;
        private string _openPortName;
        private Thread _rxThread;
        private volatile bool _stopReading;
        private volatile bool _rxFailed;

        /// <summary>
        /// True while the port is open and its reader has not failed.
        /// </summary>
        public bool Online
        {
            get { return _stream != null && !_rxFailed; }
        }

        /// <summary>
        /// The settings Open uses. Subclasses return their own.
        /// </summary>
        protected virtual CommBaseSettings CommSettings()
        {
            return new CommBaseSettings();
        }

        /// <summary>
        /// Called on the reader thread with the bytes read; only the first len bytes of ch are valid.
        /// </summary>
        protected virtual void OnRxChar(byte[] ch, uint len)
        {
        }

        /// <summary>
        /// Called on the reader thread when reading fails, or when OnRxChar throws. The reader ends
        /// and Online becomes false; the port stays open until Close.
        /// </summary>
        protected virtual void OnRxException(Exception e)
        {
        }

        /// <summary>
        /// Opens the port from CommSettings() and starts the reader. Returns true when the port is
        /// open (also when it already was). Throws CommPortException when the port cannot be opened.
        /// </summary>
        public bool Open(int bufferSize)
        {
            lock (_lock)
            {
                if (_stream != null)
                {
                    if (!_rxFailed)
                    {
                        return true;
                    }
                    CloseLocked();
                }

                CommBaseSettings settings = CommSettings();
                if (settings == null || string.IsNullOrEmpty(settings.port))
                {
                    throw new CommPortException("Port Open Failure: no port name");
                }

                string portName = settings.port;
                lock (_openPorts)
                {
                    if (_openPorts.Contains(portName))
                    {
                        throw new CommPortException("Port Open Failure: " + portName + " is in use");
                    }
                }

                Stream stream;
                IDisposable owner;
                try
                {
                    owner = OpenPort(portName, settings.baudRate, ToSerialParity(settings.parity), out stream);
                }
                catch (Exception e)
                {
                    throw new CommPortException("Port Open Failure: " + portName + ": " + e.Message, e);
                }

                lock (_openPorts)
                {
                    _openPorts.Add(portName);
                }
                _portOwner = owner;
                _stream = stream;
                _openPortName = portName;
                _stopReading = false;
                _rxFailed = false;

                byte[] buf = new byte[bufferSize > 0 ? bufferSize : DEFAULT_READ_BUFFER_SIZE];
                _rxThread = new Thread(() => ReceiveLoop(stream, buf));
                _rxThread.IsBackground = true;
                _rxThread.Name = "CommBase reader " + portName;
                _rxThread.Start();
                return true;
            }
        }

        /// <summary>
        /// Stops the reader and closes the port. Does nothing when the port is not open.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                CloseLocked();
            }
        }

        /// <summary>
        /// Writes buf to the port. Throws CommPortException when the port is not open or the write
        /// fails.
        /// </summary>
        public void Send(byte[] buf)
        {
            Stream stream = _stream;
            if (stream == null)
            {
                throw new CommPortException("Send failure: port not open");
            }
            try
            {
                stream.Write(buf, 0, buf.Length);
            }
            catch (Exception e)
            {
                throw new CommPortException("Send failure: " + e.Message, e);
            }
        }

        /// <summary>
        /// Tells whether portName can be opened: absent when there is no such port, unavailable
        /// when it exists but cannot be opened (in use, or no access), available when it was
        /// opened and closed again.
        /// </summary>
        public PortStatus IsPortAvailable(string portName)
        {
            if (string.IsNullOrEmpty(portName) || !PortExists(portName))
            {
                return PortStatus.absent;
            }
            lock (_openPorts)
            {
                if (_openPorts.Contains(portName))
                {
                    return PortStatus.unavailable;
                }
            }

            try
            {
                Stream stream;
                OpenPort(portName, 9600, System.IO.Ports.Parity.None, out stream).Dispose();
                return PortStatus.available;
            }
            catch (Exception)
            {
                return PortStatus.unavailable;
            }
        }

        private void CloseLocked()
        {
            IDisposable owner = _portOwner;
            if (owner == null)
            {
                return;
            }

            // The reader wakes at least every READ_POLL_TIMEOUT_MS, sees the flag and ends; the port
            // is closed after that so no read is left waiting on a closed handle.
            _stopReading = true;
            Thread rx = _rxThread;
            if (rx != null && rx != Thread.CurrentThread)
            {
                rx.Join(READER_JOIN_TIMEOUT_MS);
            }
            try
            {
                owner.Dispose();
            }
            catch (Exception)
            {
                // The device may already be gone; the port is closed as far as it can be.
            }

            lock (_openPorts)
            {
                _openPorts.Remove(_openPortName);
            }
            _portOwner = null;
            _stream = null;
            _openPortName = null;
            _rxThread = null;
        }

        private void ReceiveLoop(Stream stream, byte[] buf)
        {
            try
            {
                while (!_stopReading)
                {
                    int n;
                    try
                    {
                        n = stream.Read(buf, 0, buf.Length);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    if (n > 0 && !_stopReading)
                    {
                        OnRxChar(buf, (uint)n);
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                if (!_stopReading)
                {
                    _rxFailed = true;
                    OnRxException(e);
                }
            }
        }

        /// <summary>
        /// Opens portName with 8 data bits, 1 stop bit and no flow control; reads time out after
        /// READ_POLL_TIMEOUT_MS with TimeoutException. Returns what must be disposed to close it.
        /// A Linux pseudo-terminal is opened as a PtyStream, because Mono's SerialPort cannot open
        /// one (its modem-line ioctl fails with ENOTTY since Linux 5.13).
        /// </summary>
        private static IDisposable OpenPort(string portName, int baudRate, System.IO.Ports.Parity parity, out Stream stream)
        {
            if (IsUnix())
            {
                PtyStream pty = PtyStream.TryOpen(portName);
                if (pty != null)
                {
                    stream = pty;
                    return pty;
                }
            }

            SerialPort sp = new SerialPort(portName, baudRate, parity, 8, StopBits.One);
            sp.Handshake = System.IO.Ports.Handshake.None;
            sp.ReadTimeout = READ_POLL_TIMEOUT_MS;
            sp.WriteTimeout = WRITE_TIMEOUT_MS;
            try
            {
                sp.Open();
            }
            catch (Exception)
            {
                sp.Dispose();
                throw;
            }
            stream = sp.BaseStream;
            return sp;
        }

        private static bool IsUnix()
        {
            PlatformID platform = Environment.OSVersion.Platform;
            return platform == PlatformID.Unix || platform == PlatformID.MacOSX || (int)platform == 128;
        }

        private static bool PortExists(string portName)
        {
            if (IsUnix())
            {
                return File.Exists(portName);
            }
            foreach (string name in SerialPort.GetPortNames())
            {
                if (string.Equals(name, portName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static System.IO.Ports.Parity ToSerialParity(Parity parity)
        {
            return parity == Parity.even ? System.IO.Ports.Parity.Even : System.IO.Ports.Parity.None;
        }

        /// <summary>
        /// The slave side of a Linux pseudo-terminal (/dev/pts/N, or a link to one), over libc.
        /// It is set raw; baud rate and parity mean nothing on a pseudo-terminal (glibc even refuses
        /// parity there), so they are not set. Read waits at most READ_POLL_TIMEOUT_MS and then
        /// throws TimeoutException, like SerialPort's stream; a hung-up peer gives IOException.
        /// </summary>
        private sealed class PtyStream : Stream
        {
            private const int O_RDWR = 2;
            private const int O_NOCTTY = 0x100;
            private const int O_NONBLOCK = 0x800;
            private const short POLLIN = 0x1;
            private const short POLLOUT = 0x4;
            private const short POLLERR = 0x8;
            private const short POLLHUP = 0x10;
            private const short POLLNVAL = 0x20;
            private const int EINTR = 4;
            private const int EAGAIN = 11;
            private const int TCSANOW = 0;
            private const int TERMIOS_SIZE = 128;        // more than glibc's struct termios

            [StructLayout(LayoutKind.Sequential)]
            private struct PollFd
            {
                public int fd;
                public short events;
                public short revents;
            }

            [DllImport("libc", SetLastError = true)]
            private static extern int open(string path, int flags);

            [DllImport("libc", SetLastError = true)]
            private static extern int close(int fd);

            [DllImport("libc", SetLastError = true)]
            private static extern IntPtr read(int fd, IntPtr buf, UIntPtr count);

            [DllImport("libc", SetLastError = true)]
            private static extern IntPtr write(int fd, IntPtr buf, UIntPtr count);

            [DllImport("libc", SetLastError = true)]
            private static extern int poll([In, Out] PollFd[] fds, UIntPtr nfds, int timeout);

            [DllImport("libc", SetLastError = true)]
            private static extern IntPtr realpath(string path, IntPtr resolved);

            [DllImport("libc")]
            private static extern void free(IntPtr ptr);

            [DllImport("libc", SetLastError = true)]
            private static extern int tcgetattr(int fd, [In, Out] byte[] termios);

            [DllImport("libc")]
            private static extern void cfmakeraw([In, Out] byte[] termios);

            [DllImport("libc", SetLastError = true)]
            private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

            private int _fd;

            private PtyStream(int fd)
            {
                _fd = fd;
            }

            /// <summary>
            /// Opens path when it resolves to /dev/pts/N; null when it does not or cannot be opened
            /// here (the caller then tries SerialPort, which reports the error). Other devices are
            /// not opened here, so a real port sees only SerialPort's open.
            /// </summary>
            public static PtyStream TryOpen(string path)
            {
                if (!Directory.Exists("/dev/pts"))
                {
                    return null;
                }
                string target;
                try
                {
                    IntPtr resolved = realpath(path, IntPtr.Zero);
                    if (resolved == IntPtr.Zero)
                    {
                        return null;
                    }
                    target = Marshal.PtrToStringAnsi(resolved);
                    free(resolved);
                }
                catch (Exception)
                {
                    return null;        // no libc to call
                }
                if (!target.StartsWith("/dev/pts/", StringComparison.Ordinal))
                {
                    return null;
                }

                int fd = open(target, O_RDWR | O_NOCTTY | O_NONBLOCK);
                if (fd < 0)
                {
                    return null;
                }
                byte[] termios = new byte[TERMIOS_SIZE];
                if (tcgetattr(fd, termios) != 0)
                {
                    close(fd);
                    return null;
                }
                cfmakeraw(termios);
                tcsetattr(fd, TCSANOW, termios);
                return new PtyStream(fd);
            }

            public override bool CanRead
            {
                get { return _fd >= 0; }
            }

            public override bool CanWrite
            {
                get { return _fd >= 0; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                short revents = Poll(POLLIN, READ_POLL_TIMEOUT_MS);
                if (revents == 0)
                {
                    throw new TimeoutException();
                }
                if ((revents & POLLIN) == 0)
                {
                    throw new IOException("Pseudo-terminal hung up");
                }

                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                long n;
                int errno;
                try
                {
                    n = (long)read(_fd, pin.AddrOfPinnedObject() + offset, (UIntPtr)(uint)count);
                    errno = Marshal.GetLastWin32Error();
                }
                finally
                {
                    pin.Free();
                }
                if (n > 0)
                {
                    return (int)n;
                }
                if (n < 0 && (errno == EAGAIN || errno == EINTR))
                {
                    throw new TimeoutException();
                }
                throw new IOException(n == 0 ? "Pseudo-terminal hung up" : "Read failure, errno " + errno);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    while (count > 0)
                    {
                        long n = (long)write(_fd, pin.AddrOfPinnedObject() + offset, (UIntPtr)(uint)count);
                        if (n > 0)
                        {
                            offset += (int)n;
                            count -= (int)n;
                            continue;
                        }
                        int errno = Marshal.GetLastWin32Error();
                        if (n < 0 && errno == EINTR)
                        {
                            continue;
                        }
                        if (n < 0 && errno == EAGAIN)
                        {
                            if (Poll(POLLOUT, WRITE_TIMEOUT_MS) == 0)
                            {
                                throw new TimeoutException("Write timed out");
                            }
                            continue;
                        }
                        throw new IOException("Write failure, errno " + errno);
                    }
                }
                finally
                {
                    pin.Free();
                }
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                int fd = Interlocked.Exchange(ref _fd, -1);
                if (fd >= 0)
                {
                    close(fd);
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Waits for events; returns the events seen (error and hang-up included), 0 on timeout
            /// or interruption.
            /// </summary>
            private short Poll(short events, int timeoutMs)
            {
                int fd = _fd;
                if (fd < 0)
                {
                    throw new ObjectDisposedException("PtyStream");
                }
                PollFd[] fds = new PollFd[] { new PollFd { fd = fd, events = events } };
                int rc = poll(fds, (UIntPtr)1u, timeoutMs);
                if (rc < 0)
                {
                    int errno = Marshal.GetLastWin32Error();
                    if (errno == EINTR)
                    {
                        return 0;
                    }
                    throw new IOException("Poll failure, errno " + errno);
                }
                if (rc == 0)
                {
                    return 0;
                }
                return (short)(fds[0].revents & (events | POLLERR | POLLHUP | POLLNVAL));
            }
        }
    }

    /// <summary>
    /// Raised when a port cannot be opened or written.
    /// </summary>
    public class CommPortException : Exception
    {
        public CommPortException(string message)
            : base(message)
        {
        }

        public CommPortException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
