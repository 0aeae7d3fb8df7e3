namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The three kinds of session: a one-off support session, a meeting, and an unattended access
    /// session whose host client runs as a service.
    /// </summary>
    public enum SessionType
    {
        Support,
        Meeting,
        Access
    }
}
