using System;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Flags of a session; MachineBasedName means its name follows the guest machine's name.
    /// </summary>
    [Flags]
    public enum SessionAttributes
    {
        None = 0,
        MachineBasedName = 1
    }
}
