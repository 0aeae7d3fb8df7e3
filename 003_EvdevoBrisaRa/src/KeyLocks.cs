/*
 * Bit flags for lock keys; Unknown uses bit 27, value 134217728.
 */
using System;

namespace Evdevo.BrisaRa
{
    [Flags]
    public enum KeyLocks
    {
        Caps = 1 << 0,
        Num = 1 << 1,
        Scroll = 1 << 2,
        Unknown = 1 << 27
    }
}
