using System;
using System.ServiceModel;

namespace Evdevo.BrisaRa {
  internal class ShutdownOverQueuedConnectionsAction : SessionAction {
    public ShutdownOverQueuedConnectionsAction(Guid sessionID)
      : base(sessionID) {
    }
    
    /// <summary>
    /// Shuts down over-queued connections only within the session whose ID was given at
    /// construction.
    /// </summary>
    protected override void Run(Relay relay, RelaySession session) {
      relay.ShutdownOverQueuedConnections(session);
    }
  }
}
