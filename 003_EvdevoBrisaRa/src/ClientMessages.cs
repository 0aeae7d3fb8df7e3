using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A file or directory offered by its sender; the receiver asks for its bytes by ID.
    /// </summary>
    public class VirtualFileInfo
    {
        public Int32 ID { get; set; }
        public String FilePath { get; set; }
        public Int64 Size { get; set; }
        public Boolean IsDirectory { get; set; }
    }

    /// <summary>
    /// Files the other side is to create, overwrite, delete, run or add to its toolbox.
    /// </summary>
    [Message(0xA0)]
    public class TransferFilesMessage
    {
        public FileAction Action { get; set; }
        public VirtualFileInfo[] Files { get; set; }
    }

    /// <summary>
    /// Sent by the receiver of a virtual file to its sender.
    /// </summary>
    public abstract class VirtualFileControlMessage
    {
        public Int32 ID { get; set; }
    }

    /// <summary>
    /// Asks for the file's bytes up to RequestedPosition; 0 closes the sender's stream.
    /// </summary>
    [Message(0xA2)]
    public class RequestVirtualFileDataMessage : VirtualFileControlMessage
    {
        public Int32 RequestedPosition { get; set; }
    }

    [Message(0xA3)]
    public class ReleaseVirtualFileMessage : VirtualFileControlMessage
    {
    }

    [Message(0xA4)]
    public class VirtualFileDataMessage
    {
        public Int32 ID { get; set; }
        public ArraySegment<Byte> Data { get; set; }
    }

    public enum PrintFormat : byte
    {
        Xps,
        PostScript,
        PclXl,
    }

    public class PrinterInfo
    {
        public String PrinterID { get; set; }
        public String DisplayName { get; set; }
        public PrintFormat[] KnownGenericFormats { get; set; }
        public String[] KnownCompatibleDriverNames { get; set; }
    }

    /// <summary>
    /// The printers of a participant; the server fills in which connection and participant they
    /// belong to.
    /// </summary>
    [Message(0xA5)]
    public class PrintersMessage
    {
        public PrinterInfo[] Printers { get; set; }
        public Guid ServerPopulatedConnectionID { get; set; }
        public String ServerPopulatedParticipantName { get; set; }
    }

    /// <summary>
    /// Asks the other participants to send their printers.
    /// </summary>
    [Message(0xA6)]
    public class RequestPrintersMessage : PrintersMessage
    {
    }

    /// <summary>
    /// A print job for a participant's printer; its data follows as the virtual stream StreamID.
    /// </summary>
    [Message(0xA7)]
    public class PrintJobMessage
    {
        public Guid ConnectionID { get; set; }
        public String PrinterID { get; set; }
        public PrintFormat Format { get; set; }
        public Int32 StreamID { get; set; }
        public String JobName { get; set; }
    }
}
