/*
 * Bit flags describing a guest; CredentialsStored is bit zero, value 1.
 */
using System;

namespace Evdevo.BrisaRa
{
    [Flags]
    public enum GuestInfoAttributes
    {
        None = 0,
        CredentialsStored = 1 << 0
    }
}
