/*
 * Base object placed inside a child app domain and reached through a remoting proxy, with a lease
 * that never expires, a no-op Ping for liveness checks and the standard dispose pattern.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Evdevo.BrisaRa
{
    public class AppDomainRoot : MarshalByRefObject, IDisposable
    {
        public override object InitializeLifetimeService()
        {
            // keep object alive forever
            return null;
        }

        public AppDomain GetAppDomain()
        {
            return AppDomain.CurrentDomain;
        }

        /// <summary>
        /// This call does nothing, but through a proxy it fails once the domain is unloaded.
        /// </summary>
        public void Ping()
        {
        }

        public bool IsDisposed { get; private set; }

        ~AppDomainRoot()
        {
            if (!IsDisposed)
                Dispose(false);
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                IsDisposed = true;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
