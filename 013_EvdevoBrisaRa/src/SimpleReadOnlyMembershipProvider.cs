/*
 * Narrows the read-only membership base further. Searching users by name or e-mail, listing all
 * users, fetching a user by provider key and mapping an e-mail address to a user name all throw
 * NotSupportedException.
 */
using System;
using System.Web.Security;

namespace Evdevo.BrisaRa
{
  public abstract class SimpleReadOnlyMembershipProvider: ReadOnlyMembershipProvider
  {
    /// <summary>
    /// totalRecords is never assigned, which compiles because the method can only exit by throwing.
    /// </summary>
    public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
      throw new NotSupportedException();
    }

    public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
      throw new NotSupportedException();
    }

    public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
    {
      throw new NotSupportedException();
    }

    public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
    {
      throw new NotSupportedException();
    }

    public override string GetUserNameByEmail(string email)
    {
      throw new NotSupportedException();
    }
  }
}
