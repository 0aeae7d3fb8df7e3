using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// What a user may do with one session, as worked out from the permission entries of the
    /// user's roles.
    /// </summary>
    [Flags]
    public enum SessionPermissions
    {
        Join = 1 << 0,
        End = 1 << 1,
        Transfer = 1 << 2,
        Edit = 1 << 3,
        RunCommand = 1 << 4,
        AddNote = 1 << 5,
        RemoveNote = 1 << 6,
        Reinstall = 1 << 7,
        Uninstall = 1 << 8,
        ManageSharedToolbox = 1 << 9,
        RunSharedTool = 1 << 10,
        TransferFiles = 1 << 11,
        HostWithoutConsent = 1 << 12,
        ViewWithoutConsent = 1 << 13
    }
}
