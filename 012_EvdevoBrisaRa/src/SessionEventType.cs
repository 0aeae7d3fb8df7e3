namespace Evdevo.BrisaRa
{
    /// <summary>
    /// What happened to a session. Unknown stands for "no event" in a summary, None for "nothing
    /// queued" on a session.
    /// </summary>
    public enum SessionEventType
    {
        None,
        Unknown,
        Created,
        Connected,
        Disconnected,
        Error,
        Closed,
        Renamed,
        Transferred,
        ConcurrencyExceeded,
        EndedSession,
        AddedNote,
        LicenseInvalidated,
        GuestProcessExitedGracefully,
        InitiatedReinstall,
        InitiatedUninstall,
        QueuedReinstall,
        QueuedUninstall,
        QueuedInvalidateLicense,
        QueuedWake,
        QueuedCommand,
        QueuedMessage,
        QueuedGuestInfoUpdate,
        ProcessedReinstall,
        ProcessedUninstall,
        ProcessedInvalidateLicense,
        ProcessedWake,
        ProcessedCommand,
        ProcessedMessage,
        ProcessedGuestInfoUpdate
    }
}
