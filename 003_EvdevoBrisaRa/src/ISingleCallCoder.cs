/*
 * Coder that works in one Process call, pulling input and pushing output through callbacks.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface ISingleCallCoder : ICoder, IDisposable
    {
        void Process(CoderReadProc readProc, CoderWriteProc writeProc);
    }
}
