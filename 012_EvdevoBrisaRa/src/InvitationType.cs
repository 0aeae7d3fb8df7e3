using System.Web;
using System.Web.Configuration;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// How a session was offered to its guest; values are the declared names in order starting at
    /// zero.
    /// </summary>
    public enum InvitationType
    {
        ListedInvitation,
        CodeInvitation,
        EmailInvitation,
        SelfInvitation
    }
}
