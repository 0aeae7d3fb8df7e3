using System;

namespace Evdevo.BrisaRa
{
    public class NetworkServiceAppDomainRoot : AppDomainRoot
    {
        IDisposable portMonitor;
        IDisposable windowsFirewallPort;

        protected void InitializeNetworkForwarding(UriBuilder addressableUri, UriBuilder listenUri)
        {
            // Both helpers start with Try, so either field may hold whatever they return on
            // failure; Dispose must cope with that.
            portMonitor = NetworkConfiguration.TryForwardAndMonitorRouterTcpPort(addressableUri, listenUri, "BrisaRa Relay");
            windowsFirewallPort = NetworkConfiguration.TryTemporarilyOpenWindowsFirewallPort(listenUri.Port, "BrisaRa Relay");
        }

        /// <summary>
        /// Starts the service's listening; a derived service overrides it.
        /// </summary>
        public virtual void Startup()
        {
        }

        /// <summary>
        /// Stops what Startup started; a derived service overrides it and calls the base.
        /// </summary>
        public virtual void Shutdown()
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Port mapping and firewall rule are released only on explicit dispose, never from the
            // finalizer.
            if (disposing)
            {
                portMonitor.DisposeQuietly();
                windowsFirewallPort.DisposeQuietly();
            }
        }
    }
}
