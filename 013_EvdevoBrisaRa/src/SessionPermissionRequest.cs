/*
 * Permission request types that add a session type and a session group name, plus, for ownership
 * checks, whether the session is owned, for permission entries to match against.
 */
using System.Security.Principal;

namespace Evdevo.BrisaRa
{
    public class SessionPermissionRequest : PermissionRequest
    {
        public SessionType              SessionType                                         { get; set; }
        public string                   SessionGroupName                                    { get; set; }
    }

    public class SessionOwnershipPermissionRequest : SessionPermissionRequest
    {
        public bool                     IsOwned                                             { get; set; }
    }
}
