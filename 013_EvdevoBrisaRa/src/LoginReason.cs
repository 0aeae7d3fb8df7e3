/*
 * Enum of login reasons; None is first, so it is the default zero value.
 */
using System.Security.Authentication;

namespace Evdevo.BrisaRa {
  public enum LoginReason {
    None,

    Expired,

    AuthenticationFactorCountTooFew,

    LongestIdleIntervalTooLong,

    IdleTooLong,

    PermissionsInsufficient,

    NotAuthenticated
  }
}
