/*
 * Declares message classes, each tagged with a Message attribute holding a HostMessageType value,
 * that carry a connection ID plus either a HostConnectionAction choice or a consent flag.
 */
namespace Evdevo.BrisaRa {
    public abstract class HostMessage {
    }



    [Message(HostMessageType.HostConnectionActionMessage)]
    public class HostConnectionActionMessage : HostMessage {
        public int ConnectionID { get; set; }
        public HostConnectionAction Action { get; set; }
    }



    public enum HostConnectionAction {
        ForceDisconnect,
        StopCapture,
        RequestCapture
    }



    [Message(HostMessageType.ConsentHostMessage)]
    public class ConsentHostMessage {
        public int ConnectionID { get; set; }
        public bool ConsentOrRefuse { get; set; }
    }
}
