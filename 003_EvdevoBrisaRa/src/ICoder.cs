/*
 * Disposable base for coders, which reports whether its input and output cursors always stay in
 * sync.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface ICoder : IDisposable
    {
        bool AreInputOutputCursorsAlwaysSynced { get; }
    }
}
