using System;
using System.ServiceModel;

namespace Evdevo.BrisaRa {
  internal class CalculateRateLimitingAction : SessionAction {
    public CalculateRateLimitingAction(Guid sessionID)
      : base(sessionID) {
    }
    
    /// <summary>
    /// Recalculates rate limits only for the session whose ID was given at construction.
    /// </summary>
    protected override void Run(Relay relay, RelaySession session) {
      Relay.CalculateRateLimiting(session);
    }
  }
}
