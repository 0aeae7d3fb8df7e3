using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Creates a session on the relay; Host names the machine that hosts it.
    /// </summary>
    [Message((byte)'5')]
    public class CreateSessionMessage2 : CreateSessionMessage
    {
        [MaxSize(1024)]
        public string Host { get; set; }
    }

    /// <summary>
    /// Joins a session on the relay; MaxEncryptionKeyBitLength is the longest key this end can use.
    /// </summary>
    [Message((byte)'4')]
    public class ConnectSessionMessage2 : ConnectSessionMessage
    {
        public int MaxEncryptionKeyBitLength { get; set; }
    }

    [Message((byte)'1')]
    public class SessionNotFoundMessage : SessionInvalidMessage { }

    /// <summary>
    /// The session to create exists already, under SessionID.
    /// </summary>
    [Message((byte)'2')]
    public class SessionAlreadyCreatedMessage : HandshakeMessage
    {
        public Guid SessionID { get; set; }
    }

    /// <summary>
    /// The other end of the session has not connected yet.
    /// </summary>
    [Message((byte)'8')]
    public class ConnectionWaitingMessage : SessionWaitingMessage { }

    /// <summary>
    /// Both ends are connected; from here on the relay passes bytes between them.
    /// </summary>
    [Message((byte)'9')]
    public class ConnectionReadyMessage : HandshakeMessage { }

    /// <summary>
    /// Ready, with the key length both ends can use and the initialization vector for it.
    /// </summary>
    [Message((byte)'A')]
    public class ConnectionReadyMessage2 : ConnectionReadyMessage
    {
        public int EncryptionKeyBitLength { get; set; }
        [MaxSize(16)]
        public ArraySegment<byte> InitializationVector { get; set; }
    }

    /// <summary>
    /// Sent on a connection of its own to end the session of the given side.
    /// </summary>
    [Message((byte)'B')]
    public class EndSessionMessage : HandshakeMessage
    {
        public Guid SessionID { get; set; }
        public ProcessType ProcessType { get; set; }
    }

    /// <summary>
    /// Asks whether the relay belongs to the installation whose instance code is given.
    /// </summary>
    [Message((byte)'E')]
    public class InstanceTestMessage : HandshakeMessage
    {
        [MaxSize(1024)]
        public byte[] TestData { get; set; }
        public int InstanceCode { get; set; }
    }

    /// <summary>
    /// Echoes the test data, with the answer.
    /// </summary>
    [Message((byte)'H')]
    public class InstanceTestResultMessage : HandshakeMessage
    {
        [MaxSize(1024)]
        public byte[] TestData { get; set; }
        public bool IsCorrectInstance { get; set; }
    }
}
