using System;
using System.IO;
using System.Net.Sockets;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Reads and writes whole messages (see MessageSerializer) on a connection. A message carries
    /// no length, so a read receives only the bytes the serializer still asks for and tries again
    /// with each arrival; nothing past the message is taken from the socket, which stays with the
    /// bytes that follow it.
    /// </summary>
    public class MessageProcessor
    {
        public IAsyncResult BeginDeserialize(NetworkConnection networkConnection, AsyncCallback callback, object state)
        {
            DeserializeAsyncResult asyncResult = new DeserializeAsyncResult(networkConnection, callback, state);
            asyncResult.BeginReceive(1, true);
            return asyncResult;
        }

        public object EndDeserialize(IAsyncResult result)
        {
            return ((DeserializeAsyncResult)result).End();
        }

        public void Serialize(NetworkConnection networkConnection, object message)
        {
            MemoryStream stream = new MemoryStream();
            MessageSerializer.Instance.Serialize(new BinaryWriter(stream), message);
            networkConnection.Socket.SendFully(stream.GetBuffer(), 0, (int)stream.Length);
        }

        private class DeserializeAsyncResult : AsyncResult<object>
        {
            public DeserializeAsyncResult(NetworkConnection networkConnection, AsyncCallback callback, object state)
                : base(callback, state)
            {
                this.networkConnection = networkConnection;
            }

            public void BeginReceive(int count, bool synchronous)
            {
                if (this.receivedCount + count > this.buffer.Length)
                    Array.Resize(ref this.buffer, Math.Max(this.buffer.Length * 2, this.receivedCount + count));

                try { this.networkConnection.Socket.BeginReceive(this.buffer, this.receivedCount, count, SocketFlags.None, this.OnReceive, null); }
                catch (Exception ex)
                {
                    this.Exception = ex;
                    this.Complete(synchronous);
                }
            }

            private void OnReceive(IAsyncResult result)
            {
                int missingCount;

                try
                {
                    int count = this.networkConnection.Socket.EndReceive(result);

                    if (count == 0)
                        throw new SocketException((int)SocketError.NotConnected);

                    this.receivedCount += count;

                    ShortStream stream = new ShortStream(this.buffer, this.receivedCount);

                    try { this.ReturnValue = MessageSerializer.Instance.Deserialize(new BinaryReader(stream)); }
                    catch when (stream.MissingCount != 0) { }

                    missingCount = stream.MissingCount;
                }
                catch (Exception ex)
                {
                    this.Exception = ex;
                    missingCount = 0;
                }

                if (missingCount == 0)
                    this.Complete(result.CompletedSynchronously);
                else
                    this.BeginReceive(missingCount, result.CompletedSynchronously);
            }

            private NetworkConnection networkConnection;
            private byte[] buffer = new byte[256];
            private int receivedCount;
        }

        /// <summary>
        /// The bytes received so far; a read past them notes how many more it wanted.
        /// </summary>
        private class ShortStream : MemoryStream
        {
            public ShortStream(byte[] buffer, int count)
                : base(buffer, 0, count, false)
            { }

            public int MissingCount { get; private set; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int readCount = base.Read(buffer, offset, count);

                if (readCount == 0 && count != 0 && this.MissingCount == 0)
                    this.MissingCount = count;

                return readCount;
            }

            public override int ReadByte()
            {
                int value = base.ReadByte();

                if (value == -1 && this.MissingCount == 0)
                    this.MissingCount = 1;

                return value;
            }
        }
    }
}
