/*
 * Base for membership providers that can read users but not change them. Changing a password or
 * its question and answer, and creating, deleting, unlocking or updating a user, all throw
 * NotSupportedException. The remaining members are left to MembershipProviderBase and its
 * subclasses.
 */
using System;
using System.Web.Security;

namespace Evdevo.BrisaRa
{
  public abstract class ReadOnlyMembershipProvider: MembershipProviderBase
  {
    public override bool ChangePassword(string username, string oldPassword, string newPassword)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The out parameter status is never assigned, which compiles because the method can only exit
    /// by throwing.
    /// </summary>
    public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
    {
      throw new NotSupportedException();
    }

    public override bool DeleteUser(string username, bool deleteAllRelatedData)
    {
      throw new NotSupportedException();
    }

    public override bool UnlockUser(string userName)
    {
      throw new NotSupportedException();
    }

    public override void UpdateUser(MembershipUser user)
    {
      throw new NotSupportedException();
    }

    public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
    {
      throw new NotSupportedException();
    }
  }
}
