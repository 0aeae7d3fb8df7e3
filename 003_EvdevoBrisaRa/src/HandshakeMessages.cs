/*
 * Declares the handshake and session setup messages: hello messages carrying random bytes, session
 * info with its list of connections, and messages to connect, create and report session status.
 * Versioned variants extend the previous version by inheritance, so a later version carries every
 * property of the earlier one plus its additions. MaxSize attributes put upper bounds on arrays
 * and strings. SessionInfoMessage and SessionConnectionInfo define value equality, so two
 * instances with the same field values compare and hash alike.
 */
using System;
using System.Security.Cryptography;
namespace Evdevo.BrisaRa {
    public abstract class HandshakeMessage { }
    public class HelloMessage : HandshakeMessage {
        /// <summary>
        /// Random is capped at 256 by MaxSize; HelloMessage itself carries no Message byte, only
        /// its tagged subclasses do.
        /// </summary>
        [MaxSize(256)]
        public byte[] Random { get; set; }
    }
    [Message((byte)'a')]
    public class ClientHelloMessage1 : HelloMessage {
        public string HostName { get; set; }
        public ClientType ClientType { get; set; }
        public Version ClientVersion { get; set; }

        [MaxSize(256)]
        public byte[] EncryptedSecretKey { get; set; }
    }
    /// <summary>
    /// Adds two size-limited byte arrays on top of every ClientHelloMessage1 field, under a
    /// different Message byte.
    /// </summary>
    [Message((byte)'s')]
    public class ClientHelloMessage2 : ClientHelloMessage1 {
        [MaxSize(16)]
        public byte[] RouterOverriddenNetworkAddress { get; set; }
        [MaxSize(1024)]
        public byte[] ClientMachineCookie { get; set; }
    }

    [Message((byte)'b')]
    public class ServerHelloMessage : HelloMessage { }
    [Message((byte)'f')]
    public class SessionInfoMessage : HandshakeMessage {
        public AnnotationMode AnnotationMode { get; set; }
        public ScreenCodecID ScreenCodecID { get; set; }
        public int SoundCodecID { get; set; }

        public Guid CurrentConnectionID { get; set; }
        [MaxSize(1024)]
        public SessionConnectionInfo[] Connections { get; set; }
        public string Title { get; set; }
        public ScreenQualityLevel ScreenQualityLevel { get; set; }
        public SoundCaptureMode SoundCaptureMode { get; set; }
        public bool MonitorBlanked { get; set; }
        public bool InputBlocked { get; set; }

        /// <summary>
        /// Value equality over all ten properties; because of the as cast, a null or foreign-typed
        /// argument returns false, while a subclass instance with equal values compares equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var value = obj as SessionInfoMessage;

            // The && chain stops at the first mismatch, so the Connections comparison runs only
            // when every scalar field already matches.
            return value != null
                && value.ScreenQualityLevel == this.ScreenQualityLevel
                && value.SoundCaptureMode == this.SoundCaptureMode
                && value.MonitorBlanked == this.MonitorBlanked
                && value.InputBlocked == this.InputBlocked
                && value.Title == this.Title
                && value.ScreenCodecID == this.ScreenCodecID
                && value.SoundCodecID == this.SoundCodecID
                && value.CurrentConnectionID == this.CurrentConnectionID
                && value.AnnotationMode == this.AnnotationMode
                && this.Connections.ListEquals(value.Connections);
        }

        /// <summary>
        /// Hashes exactly the fields Equals compares, so equal instances get equal hash codes; the
        /// Connections array is first folded into one code with seed 0 and then passed as the last
        /// value.
        /// </summary>
        public override int GetHashCode()
        {
            return Extensions.GetCombinedHashCode
                (
                    0,
                    this.ScreenQualityLevel, this.SoundCaptureMode, this.MonitorBlanked, this.InputBlocked, this.Title, this.ScreenCodecID, this.SoundCodecID, this.CurrentConnectionID, this.AnnotationMode, Extensions.GetCombinedHashCode(0, (object[])this.Connections)
                );
        }
    }
    public class SessionConnectionInfo {
        public Guid ConnectionID { get; set; }
        public ProcessType ProcessType { get; set; }
        [MaxSize(1024)]
        public string ParticipantName { get; set; }
        public SessionConnectionAttributes Attributes { get; set; }
        public int Color { get; set; }

        /// <summary>
        /// Compares all five properties; ParticipantName uses string ==, which compares contents
        /// and treats two nulls as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var value = obj as SessionConnectionInfo;

            return value != null
                && value.ConnectionID == this.ConnectionID
                && value.ProcessType == this.ProcessType
                && value.ParticipantName == this.ParticipantName
                && value.Attributes == this.Attributes
                && value.Color == this.Color;
        }

        /// <summary>
        /// Combines the same five properties Equals uses, so equal connection infos hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Extensions.GetCombinedHashCode
                (
                    0,
                    this.ConnectionID, this.ProcessType, this.ParticipantName, this.Attributes, this.Color
                );
        }
    }

    /// <summary>
    /// ConnectSessionMessage and CreateSessionMessage are untagged abstract bases under
    /// InitiateSessionMessage; the numbered subclasses carry Message bytes, and each higher number
    /// inherits the lower one's properties.
    /// </summary>
    public abstract class ConnectSessionMessage : InitiateSessionMessage { }
    [Message((byte)'6')]
    public class ConnectSessionMessage4 : ConnectSessionMessage {
        [MaxSize(256)]
        public byte[] AccessToken { get; set; }
    }
    [Message((byte)'G')]
    public class ConnectSessionMessage5 : ConnectSessionMessage4 {
        [MaxSize(1024)]
        public string ParticipantName { get; set; }
    }

    public abstract class CreateSessionMessage : InitiateSessionMessage { }
    [Message((byte)'7')]
    public class CreateSessionMessage4 : CreateSessionMessage {
        [MaxSize(1024)]
        public string Name { get; set; }

        /// <summary>
        /// SessionID and ProcessType are inherited members, not declared in this class.
        /// </summary>
        public override string ToString()
        {
            return "CreateSession: " + this.Name + " (" + this.SessionID + ", " + this.ProcessType + ")";
        }
    }
    [Message((byte)'T')]
    public class CreateSessionMessage5 : CreateSessionMessage4 {
        [MaxSize(1024)]
        public string[] CustomPropertyValues { get; set; }
    }

    /// <summary>
    /// These five messages declare no members of their own; they differ only by type and Message
    /// byte, split between SessionInvalidMessage and SessionWaitingMessage bases.
    /// </summary>
    [Message((byte)10)]
    public class SessionEndedMessage : SessionInvalidMessage { }
    [Message((byte)'3')]
    public class SessionAccessTokenInvalidMessage : SessionInvalidMessage { }
    [Message((byte)'F')]
    public class SessionForceDisconnectedMessage : SessionInvalidMessage { }
    [Message((byte)3)]
    public class SessionAlreadyConnectedMessage : SessionWaitingMessage { }
    [Message((byte)28)]
    public class SessionNotLicensedMessage : SessionWaitingMessage { }
}
