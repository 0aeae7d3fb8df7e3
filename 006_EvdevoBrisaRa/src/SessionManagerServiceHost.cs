/*
 * Hosts SessionManager through ServiceHostWrapper, adding nothing of its own.
 */
using System.ServiceModel;

namespace Evdevo.BrisaRa
{
    public class SessionManagerServiceHost : ServiceHostWrapper<SessionManager>
    {
    }
}
