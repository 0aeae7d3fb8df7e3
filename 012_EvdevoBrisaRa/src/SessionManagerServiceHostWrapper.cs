/*
 * Hosts SessionManager through the generic ServiceHostWrapper, adding nothing of its own.
 */
using System.ServiceModel;

namespace Evdevo.BrisaRa
{
    public class SessionManagerServiceHostWrapper : ServiceHostWrapper<SessionManager>
    {
    }
}
