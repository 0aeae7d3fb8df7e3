/*
 * Opens a WCF service host for T when constructed, after passing each endpoint's behaviors through
 * FixupServiceBehaviors, and closes it on dispose.
 */
using System.ServiceModel;

namespace Evdevo.BrisaRa
{
    public class ServiceHostWrapper<T> : AppDomainRoot
    {
        ServiceHost serviceHost;

        public ServiceHostWrapper()
        {
            serviceHost = new ServiceHost(typeof(T));
            foreach (var endpoint in serviceHost.Description.Endpoints)
                endpoint.Behaviors.FixupServiceBehaviors();
            serviceHost.Open();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // This runs on both the dispose and the finalizer paths.
            serviceHost.DisposeQuietly();
        }
    }
}
