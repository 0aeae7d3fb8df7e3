/*
 * Wraps one SocketAsyncEventArgs over a fixed buffer slice so that it can be reused for repeated
 * asynchronous socket operations. A caller starts an operation with InvokeSocketAsync and passes a
 * callback, which the Completed event forwards with this executor. The caller then reads the
 * outcome through the byte-count, error and socket properties. TransferByteCount can narrow the
 * active window but never past the slice size given at construction, and Reset widens it again and
 * clears the socket and error before reuse.
 */
namespace Evdevo.BrisaRa
{
    using System;
    using System.Net.Sockets;

    public class SocketAsyncExecutor
    {
        private SocketAsyncEventArgs eventArgs;
        /// <summary>
        /// Each InvokeSocketAsync call replaces this, and the Completed handler reads it only when
        /// it fires, so the most recent callback is the one invoked.
        /// </summary>
        private Proc<SocketAsyncExecutor> completedCallback;

        public SocketAsyncExecutor(byte[] buffer, int offset, int count)
        {
            eventArgs = new SocketAsyncEventArgs();
            eventArgs.Completed += (sender, e) => completedCallback(this);

            if (buffer != null)
            {
                eventArgs.SetBuffer(buffer, offset, count);
            }

            // The slice length becomes the upper bound for TransferByteCount, and it is recorded
            // even when no buffer was given.
            MaxTransferByteCount = count;
        }

        public Socket AcceptSocket
        {
            get
            {
                return eventArgs.AcceptSocket;
            }
        }

        public Socket CurrentSocket
        {
            get
            {
                return Singleton<ServerToolkit>.Instance.GetSocketAsyncEventArgsSocket(eventArgs);
            }
        }

        public byte[] Buffer
        {
            get
            {
                return eventArgs.Buffer;
            }
        }

        public int Offset
        {
            get
            {
                return eventArgs.Offset;
            }
        }

        public int TransferredByteCount
        {
            get
            {
                return eventArgs.BytesTransferred;
            }
        }

        public SocketError SocketError
        {
            get
            {
                return eventArgs.SocketError;
            }
            set
            {
                eventArgs.SocketError = value;
            }
        }

        public int MaxTransferByteCount { get; private set; }

        public int TransferByteCount
        {
            get
            {
                return eventArgs.Count;
            }
            set
            {
                // Example: with a 4096-byte slice, setting 1024 narrows the window from the same
                // offset, while 5000 throws.
                if (value > MaxTransferByteCount)
                {
                    throw new ArgumentOutOfRangeException();
                }

                // The two-argument SetBuffer keeps the existing array and changes only offset and
                // length, here just the length.
                eventArgs.SetBuffer(eventArgs.Offset, value);
            }
        }

        public void TryResetSocket()
        {
            (new Proc(() => Singleton<ServerToolkit>.Instance.SetSocketAsyncEventArgsSocket(eventArgs, null))).Try();
        }

        /// <summary>
        /// Readies the executor for its next borrower: no socket, no error, its whole slice.
        /// </summary>
        public void Reset()
        {
            TryResetSocket();
            eventArgs.SocketError = SocketError.Success;
            eventArgs.AcceptSocket = null;
            TransferByteCount = MaxTransferByteCount;
        }

        public bool InvokeSocketAsync(Socket socket, SocketAsyncOperation operation, Proc<SocketAsyncExecutor> completedCallback)
        {
            // Error and AcceptSocket are cleared first so that values left by the previous
            // operation do not show up in this one's result.
            eventArgs.SocketError = SocketError.Success;
            eventArgs.AcceptSocket = null;
            this.completedCallback = completedCallback;

            try
            {
                return socket.PerformAsyncOperation(operation, eventArgs);
            }
            catch
            {
                // An exception while starting the operation is reported through SocketError as
                // Fault and a false return rather than thrown.
                eventArgs.SocketError = SocketError.Fault;
                return false;
            }
        }

        /// <summary>
        /// Adapter for callbacks that don't need the executor; the wrapper drops the argument.
        /// </summary>
        public bool InvokeSocketAsync(Socket socket, SocketAsyncOperation operation, Proc completedCallback)
        {
            return InvokeSocketAsync(socket, operation, executor => completedCallback());
        }
    }
}
