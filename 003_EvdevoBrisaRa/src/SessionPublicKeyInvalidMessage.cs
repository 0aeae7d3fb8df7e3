/*
 * Declares a SessionInvalidMessage subtype, marked at normal priority, adding no members.
 */
namespace Evdevo.BrisaRa {
    [Message(2, CorePriority.Normal)]
    public class SessionPublicKeyInvalidMessage : SessionInvalidMessage {
        public SessionPublicKeyInvalidMessage() {
        }
    }
}
