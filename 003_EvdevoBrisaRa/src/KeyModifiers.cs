/*
 * Combinable modifier flags, so Ctrl with Alt equals 6; Unknown sits at bit 27.
 */
using System;

namespace Evdevo.BrisaRa
{
    [Flags]
    public enum KeyModifiers
    {
        Shift = 1 << 0,
        Ctrl = 1 << 1,
        Alt = 1 << 2,
        Win = 1 << 3,
        Unknown = 1 << 27
    }
}
