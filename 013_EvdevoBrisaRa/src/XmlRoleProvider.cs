/*
 * Role provider that hands every operation not covered by RoleProviderBase to the configured
 * membership provider. That provider must be an XmlMembershipProvider, or each call throws
 * InvalidCastException.
 */
using System.Web.Security;

namespace Evdevo.BrisaRa
{
  public class XmlRoleProvider: RoleProviderBase
  {
    /// <summary>
    /// Role assignments are stored by the membership provider, and this class keeps no state beyond
    /// ApplicationName.
    /// </summary>
    public override void AddUsersToRoles(string[] userNames, string[] roleNames)
    {
      ((XmlMembershipProvider)Membership.Provider).AddUsersToRoles(userNames, roleNames);
    }

    public override void RemoveUsersFromRoles(string[] userNames, string[] roleNames)
    {
      ((XmlMembershipProvider)Membership.Provider).RemoveUsersFromRoles(userNames, roleNames);
    }

    public override string[] FindUsersInRole(string roleName, string userNameToMatch)
    {
      return ((XmlMembershipProvider)Membership.Provider).FindUsersInRole(roleName, userNameToMatch);
    }

    public override string[] GetRolesForUser(string userName)
    {
      return ((XmlMembershipProvider)Membership.Provider).GetRolesForUser(userName, true);
    }

    public override string[] GetUsersInRole(string roleName)
    {
      return ((XmlMembershipProvider)Membership.Provider).GetUsersInRole(roleName);
    }
  }
}
