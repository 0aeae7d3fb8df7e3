/*
 * Defines an empty abstract ControlMessage base and three subclasses, each tagged with its own
 * Message byte and carrying one or two typed properties.
 */
namespace Evdevo.BrisaRa {
    public abstract class ControlMessage { }
    [Message((byte)'R')]
    public class ControlConnectionActionMessage2 : ControlMessage {
        public System.Guid ConnectionID { get; set; }
        public ControlConnectionAction Action { get; set; }
    }
    [Message((byte)26)]
    public class ScreenQualityLevelMessage : ControlMessage {
        public ScreenQualityLevel Level { get; set; }
    }
    [Message((byte)'K')]
    public class CredentialsActionMessage : ControlMessage {
        public CredentialsAction Action { get; set; }
    }
}
