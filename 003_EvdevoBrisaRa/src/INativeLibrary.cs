/*
 * Looks up the address of a procedure in a native library by its name.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface INativeLibrary
    {
        IntPtr TryGetProcedureAddress(string procedureName);
    }
}
