namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Why a SessionManager call failed. Unknown is first, so it is the default and callers use it
    /// for "no fault".
    /// </summary>
    public enum SessionManagerFaultType
    {
        Unknown,
        Exception,
        SessionAlreadyExists,
        SessionDoesNotExist,
        SessionEventDoesNotExist,
        SessionGroupNotFound,
        InvalidSessionGroups,
        SelfInvitationCannotBeClosed,
        ConnectedSessionsOverLimit
    }
}
