/*
 * Adapts a Proc delegate to IDisposable, so disposing the object runs the delegate.
 */
using System;
namespace Evdevo.BrisaRa {
    public class ProcDisposable : IDisposable {
        Proc disposeProc;
        public ProcDisposable(Proc disposeProc)
        {
            this.disposeProc = disposeProc.AssertArgumentNonNull();
        }
        public void Dispose()
        {
            // Each call invokes the delegate; nothing records that it already ran.
            this.disposeProc();
        }
    }
}
