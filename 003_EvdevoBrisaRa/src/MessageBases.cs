using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Codes of the host messages; they share the byte range with every other message code.
    /// </summary>
    public static class HostMessageType
    {
        public const byte HostConnectionActionMessage = 0x90;
        public const byte ConsentHostMessage = 0x91;
    }

    public abstract class InitiateSessionMessage : HandshakeMessage
    {
        public Guid SessionID { get; set; }
        public ProcessType ProcessType { get; set; }
        [MaxSize(1024)]
        public string Tag { get; set; }
        [MaxSize(1024)]
        public byte[] EncryptedEncryptionKey { get; set; }
    }

    /// <summary>
    /// Replies that end the handshake because the session can't be joined.
    /// </summary>
    public abstract class SessionInvalidMessage : HandshakeMessage { }

    /// <summary>
    /// Replies that keep the connection open until the session can go on.
    /// </summary>
    public abstract class SessionWaitingMessage : HandshakeMessage { }

    public abstract class SystemMessage { }
    public abstract class FileMessage { }
    public abstract class CaptureMessage : CaptureStreamMessage { }
    public abstract class ScreenMessage : CaptureStreamMessage { }
    public abstract class SoundMessage : CaptureStreamMessage { }
    public abstract class CursorMessage : CaptureStreamMessage
    {
        public CorePoint Position { get; set; }
        public int CursorID { get; set; }
    }

    [Message((byte)13)]
    public class MouseMessage
    {
        public CorePoint Position { get; set; }

        public override string ToString()
        {
            return "Mouse: " + this.Position;
        }
    }

    public enum ScreenQualityLevel
    {
        Low,
        Medium,
        High
    }

    public enum SoundCaptureMode
    {
        None,
        Speakers,
        Microphone
    }

    public enum ScreenCodecID
    {
        None,
        TrueColor,
        Grayscale
    }

    public enum SegmentPosition
    {
        Start,
        Middle,
        End
    }

    public enum StandardCursor
    {
        Arrow,
        IBeam,
        Wait,
        Cross,
        Hand,
        SizeAll,
        SizeNS,
        SizeWE,
        SizeNWSE,
        SizeNESW,
        No,
        Help,
        AppStarting
    }

    public enum CoderProcessResult
    {
        Ok,
        Done,
        Error
    }

    [Flags]
    public enum SessionConnectionAttributes
    {
        None = 0,
        IsControlling = 1,
        IsControlled = 2,
        ReceiveSound = 4,
        MonitorBlanked = 8,
        InputDisabled = 16,
        SupportsFileTransfer = 32,
        SupportsUserProcessManagement = 64
    }
}
