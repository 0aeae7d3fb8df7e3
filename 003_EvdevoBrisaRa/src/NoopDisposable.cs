/*
 * IDisposable whose Dispose does nothing, for places that expect a disposable but have nothing to
 * release.
 */
using System;
namespace Evdevo.BrisaRa {
    public class NoopDisposable : IDisposable {
        public void Dispose()
        {
        }
    }
}
