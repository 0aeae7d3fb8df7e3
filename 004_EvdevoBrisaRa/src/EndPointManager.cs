using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The client's connection to the other end of its session, through the relay. It connects to
    /// the relay at ClientLaunchParameters.Host, joins the session (ConnectSessionMessage2), waits
    /// until the relay reports the other end ready, then encrypts both directions with the session
    /// key cut to the agreed length and the relay's initialization vector (AES-CBC). Messages go
    /// both ways in frames: a 4-byte length, the serialized messages, zeros up to a whole AES
    /// block.
    /// </summary>
    public class EndPointManager : ThreadRunner
    {
        public const int DefaultRelayPort = 8041;
        const int BlockSize = 16;
        const int RetryMilliseconds = 10000;

        readonly ClientLaunchParameters clientLaunchParameters;
        readonly Queue<object> outgoingMessages = new Queue<object>();
        EndPointStatus status;
        Socket socket;

        public EndPointManager(ClientLaunchParameters clientLaunchParameters)
            : base(CorePriority.AboveNormal, false)
        {
            this.clientLaunchParameters = clientLaunchParameters.AssertArgumentNonNull();
            SessionTitle = string.Empty;
        }

        /// <summary>
        /// Raised on the connection's thread with the status before the change.
        /// </summary>
        public event EventHandler<EndPointStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Raised on the connection's thread for each message from the other end.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageReceived;

        public EndPointStatus Status
        {
            get { return status; }
        }

        public string SessionTitle { get; private set; }

        /// <summary>
        /// The relay's refusal that ended the connection, if it ended so.
        /// </summary>
        public SessionInvalidMessage SessionInvalidMessage { get; private set; }

        /// <summary>
        /// When the next try starts, while the status is SleepingForRetry.
        /// </summary>
        public DateTime RetryTime { get; private set; }

        public void EnqueueOutgoingMessage(object message)
        {
            lock (outgoingMessages)
            {
                outgoingMessages.Enqueue(message.AssertArgumentNonNull());
                Monitor.PulseAll(outgoingMessages);
            }
        }

        void SetStatus(EndPointStatus newStatus)
        {
            var oldStatus = status;
            if (oldStatus == newStatus)
                return;

            status = newStatus;
            StatusChanged.RaiseEvent(this, new EndPointStatusChangedEventArgs(oldStatus));
        }

        public override void Dispose()
        {
            Extensions.DisposeQuietly(ref socket);
            lock (outgoingMessages)
                Monitor.PulseAll(outgoingMessages);

            base.Dispose();
        }

        /// <summary>
        /// A connection that fails before the session is ready is tried again after a while.
        /// </summary>
        protected override void Run()
        {
            while (RunConnection())
            {
                RetryTime = DateTime.Now.AddMilliseconds(RetryMilliseconds);
                SetStatus(EndPointStatus.SleepingForRetry);
                if (!WaitUnlessStopping(RetryMilliseconds))
                {
                    SetStatus(EndPointStatus.Stopped);
                    return;
                }
            }
        }

        /// <summary>
        /// One connection; true when it failed before the session was ready.
        /// </summary>
        bool RunConnection()
        {
            Thread senderThread = null;
            var retry = false;

            try
            {
                SetStatus(EndPointStatus.Connecting);

                string host;
                int port;
                ParseHost(clientLaunchParameters.Host, out host, out port);

                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                socket.Connect(host, port);

                var stream = new NetworkStream(socket, false);
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);

                SetStatus(EndPointStatus.Negotiating);

                var encryptionKey = clientLaunchParameters.EncryptionKey ?? new byte[0];

                ConnectionReadyMessage connectionReadyMessage = null;
                var sendConnectSessionMessage = true;
                while (connectionReadyMessage == null)
                {
                    if (sendConnectSessionMessage)
                    {
                        MessageSerializer.Instance.Serialize(writer, new ConnectSessionMessage2
                        {
                            SessionID = clientLaunchParameters.SessionID,
                            ProcessType = clientLaunchParameters.ProcessType,
                            MaxEncryptionKeyBitLength = encryptionKey.Length * 8
                        });
                        writer.Flush();
                        sendConnectSessionMessage = false;
                    }

                    var message = MessageSerializer.Instance.Deserialize(reader);

                    if (message is SessionInvalidMessage)
                    {
                        SessionInvalidMessage = (SessionInvalidMessage)message;
                        SetStatus(EndPointStatus.ConnectionFailed);
                        return false;
                    }

                    if (message is ConnectionWaitingMessage)
                        SetStatus(EndPointStatus.WaitingOnEndPoint);
                    else if (message is SessionWaitingMessage)
                    {
                        // No licence or no free slot now: the relay keeps the connection for
                        // another try after a while.
                        SetStatus(message is SessionNotLicensedMessage ? EndPointStatus.SleepingForFreeLicense : EndPointStatus.SleepingForFreeSlot);
                        if (!WaitUnlessStopping(RetryMilliseconds))
                            return false;
                        sendConnectSessionMessage = true;
                        SetStatus(EndPointStatus.Negotiating);
                    }

                    connectionReadyMessage = message as ConnectionReadyMessage;
                }

                ICryptoTransform encryptor = null, decryptor = null;
                var connectionReadyMessage2 = connectionReadyMessage as ConnectionReadyMessage2;
                if (connectionReadyMessage2 != null)
                {
                    var key = new byte[connectionReadyMessage2.EncryptionKeyBitLength / 8];
                    Array.Copy(encryptionKey, key, key.Length);
                    var ivSegment = connectionReadyMessage2.InitializationVector;
                    var iv = new byte[ivSegment.Count];
                    Buffer.BlockCopy(ivSegment.Array, ivSegment.Offset, iv, 0, iv.Length);

                    encryptor = Toolkit.Instance.CreateEncryptor(key, iv);
                    decryptor = Toolkit.Instance.CreateDecryptor(key, iv);
                }

                SetStatus(EndPointStatus.Connected);

                senderThread = new Thread(() => Extensions.Try(() => RunSender(stream, encryptor))) { IsBackground = true, Name = "EndPointManager sender" };
                senderThread.Start();

                while (!IsStopping)
                    foreach (var message in ReadFrame(stream, decryptor))
                        MessageReceived.RaiseEvent(this, new MessageEventArgs(OnMessageReceived(message)));
            }
            catch (Exception ex)
            {
                if (!IsStopping)
                {
                    Toolkit.Instance.TraceHandledException(ex);
                    retry = status != EndPointStatus.Connected;
                    SetStatus(EndPointStatus.ConnectionFailed);
                }
            }
            finally
            {
                Extensions.DisposeQuietly(ref socket);
                lock (outgoingMessages)
                    Monitor.PulseAll(outgoingMessages);

                if (IsStopping)
                    SetStatus(EndPointStatus.Stopped);
            }

            return retry;
        }

        object OnMessageReceived(object message)
        {
            var sessionInfoMessage = message as SessionInfoMessage;
            if (sessionInfoMessage != null && sessionInfoMessage.Title != null)
                SessionTitle = sessionInfoMessage.Title;

            return message;
        }

        void RunSender(Stream stream, ICryptoTransform encryptor)
        {
            while (true)
            {
                var messages = new List<object>();

                lock (outgoingMessages)
                {
                    while (outgoingMessages.Count == 0 && socket != null && !IsStopping)
                        Monitor.Wait(outgoingMessages, 1000);

                    if (socket == null || IsStopping)
                        return;

                    messages.AddRange(outgoingMessages);
                    outgoingMessages.Clear();
                }

                WriteFrame(stream, encryptor, messages);
            }
        }

        static void ParseHost(string hostAndPort, out string host, out int port)
        {
            hostAndPort.AssertNonNull();

            var colonIndex = hostAndPort.LastIndexOf(':');
            host = colonIndex < 0 ? hostAndPort : hostAndPort.Substring(0, colonIndex);
            port = colonIndex < 0 ? DefaultRelayPort : int.Parse(hostAndPort.Substring(colonIndex + 1));
        }

        /// <summary>
        /// Writes the messages as one frame, encrypted when an encryptor is given.
        /// </summary>
        public static void WriteFrame(Stream stream, ICryptoTransform encryptor, IEnumerable<object> messages)
        {
            var memoryStream = new MemoryStream();
            var writer = new BinaryWriter(memoryStream);

            writer.Write(0);
            foreach (var message in messages)
                MessageSerializer.Instance.Serialize(writer, message);
            writer.Flush();

            var length = (int)memoryStream.Length - 4;
            memoryStream.Position = 0;
            writer.Write(length);

            // zeros up to a whole block
            memoryStream.SetLength((memoryStream.Length + BlockSize - 1) / BlockSize * BlockSize);

            var buffer = memoryStream.ToArray();
            if (encryptor != null)
                encryptor.TransformBlock(buffer, 0, buffer.Length, buffer, 0);

            lock (stream)
            {
                stream.Write(buffer, 0, buffer.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Reads one frame and returns its messages.
        /// </summary>
        public static List<object> ReadFrame(Stream stream, ICryptoTransform decryptor)
        {
            var firstBlock = ReadBlocks(stream, decryptor, BlockSize);
            var length = BitConverter.ToInt32(firstBlock, 0);
            if (length < 0 || length > 1 << 24)
                throw new IOException("Bad frame length " + length);

            var restLength = (4 + length + BlockSize - 1) / BlockSize * BlockSize - BlockSize;
            var frame = new byte[BlockSize + restLength];
            Buffer.BlockCopy(firstBlock, 0, frame, 0, BlockSize);
            if (restLength > 0)
                Buffer.BlockCopy(ReadBlocks(stream, decryptor, restLength), 0, frame, BlockSize, restLength);

            var messages = new List<object>();
            var reader = new BinaryReader(new MemoryStream(frame, 4, length));
            while (reader.BaseStream.Position < length)
                messages.Add(MessageSerializer.Instance.Deserialize(reader));

            return messages;
        }

        static byte[] ReadBlocks(Stream stream, ICryptoTransform decryptor, int count)
        {
            var buffer = new byte[count];
            stream.ReadFully(buffer, 0, count);

            if (decryptor != null)
                decryptor.TransformBlock(buffer, 0, count, buffer, 0);

            return buffer;
        }
    }

    public class EndPointStatusChangedEventArgs : EventArgs
    {
        public EndPointStatusChangedEventArgs(EndPointStatus oldStatus)
        {
            OldStatus = oldStatus;
        }

        public EndPointStatus OldStatus { get; private set; }
    }
}
