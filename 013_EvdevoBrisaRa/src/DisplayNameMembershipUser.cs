/*
 * Extends the standard membership user with a settable display name, so providers can return users
 * that also satisfy IDisplayNameUser.
 */
using System.Web.Security;

namespace Evdevo.BrisaRa
{
    public class DisplayNameMembershipUser : MembershipUser, IDisplayNameUser
    {
        /// <summary>
        /// All standard fields go unchanged to MembershipUser; only the last argument is kept here.
        /// </summary>
        public DisplayNameMembershipUser(string providerName, string name, object providerUserKey, string email, string passwordQuestion, string comment, bool isApproved, bool isLockedOut, System.DateTime creationDate, System.DateTime lastLoginDate, System.DateTime lastActivityDate, System.DateTime lastPasswordChangedDate, System.DateTime lastLockoutDate, string userDisplayName)
            : base(providerName, name, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
        {
            UserDisplayName = userDisplayName;
        }

        public string UserDisplayName { get; set; }
    }
}
