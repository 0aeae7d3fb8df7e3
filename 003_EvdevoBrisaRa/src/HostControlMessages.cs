using System;

namespace Evdevo.BrisaRa
{
    // The messages the host viewer sends to the guest to steer it, and the screen and session
    // messages it gets back. Codes 0xB0-0xBF.

    [Message(0xB0)]
    public class MouseWheelMessage : MouseMessage
    {
        public int Delta { get; set; }
    }

    /// <summary>
    /// KeyCode is the WinForms key code; UpOrDown is true for a key release.
    /// </summary>
    [Message(0xB1)]
    public class KeyboardMessage
    {
        public int KeyCode { get; set; }
        public bool UpOrDown { get; set; }
    }

    /// <summary>
    /// Asks the guest for the secure attention sequence (Ctrl+Alt+Del).
    /// </summary>
    [Message(0xB2)]
    public class SystemKeyCodeMessage { }

    [Message(0xB3)]
    public class BlankMonitorMessage
    {
        public bool BlankOrUnblank { get; set; }
    }

    [Message(0xB4)]
    public class DisableInputMessage
    {
        public bool DisableOrEnable { get; set; }
    }

    [Message(0xB5)]
    public class RebootReconnectMessage
    {
        public bool SafeMode { get; set; }
    }

    /// <summary>
    /// Asks the guest to pick files and send them to the host.
    /// </summary>
    [Message(0xB6)]
    public class ReceiveFilesMessage { }

    [Message(0xB7)]
    public class ScreenShareModeMessage
    {
        public bool OnOrOff { get; set; }
        public int MonitorIndex { get; set; }
    }

    [Message(0xB8)]
    public class SoundLevelMessage
    {
        public bool OnOrOff { get; set; }
    }

    /// <summary>
    /// SchemeIndex indexes QualityScheme.AvailableSchemes.
    /// </summary>
    [Message(0xB9)]
    public class QualitySchemeMessage
    {
        public int SchemeIndex { get; set; }
    }

    /// <summary>
    /// Effect is a DragDropEffects value.
    /// </summary>
    [Message(0xBA)]
    public class DragFeedbackMessage
    {
        public int Effect { get; set; }
    }

    /// <summary>
    /// The participants of the session and their state; the receiver finds itself by
    /// CurrentConnectionID.
    /// </summary>
    [Message(0xBB)]
    public class SessionConnectionsChangedMessage : SystemMessage
    {
        public Guid CurrentConnectionID { get; set; }
        [MaxSize(1024)]
        public SessionConnectionInfo[] Connections { get; set; }
    }

    /// <summary>
    /// Starts one frame region: Bounds on the remote desktop, QualityLevel picks the codec (0
    /// grayscale, 1 true color); the encoded rows follow as ScreenDataMessages.
    /// </summary>
    [Message(0xBC)]
    [CaptureStreamStateBoundaryMessage]
    public class ScreenStartMessage : ScreenMessage
    {
        public CoreRect Bounds { get; set; }
        public int QualityLevel { get; set; }
    }

    [Message(0xBD)]
    public class ScreenDataMessage : ScreenMessage
    {
        [MaxSize(1 << 20)]
        public ArraySegment<byte> Data { get; set; }
    }

    /// <summary>
    /// The remote desktop's size and its monitors, sent before the first frame and on each change.
    /// </summary>
    [Message(0xBE)]
    public class DesktopInfoMessage : ScreenMessage
    {
        public CoreSize DesktopSize { get; set; }
        [MaxSize(64)]
        public CoreRect[] MonitorBounds { get; set; }
    }
}
