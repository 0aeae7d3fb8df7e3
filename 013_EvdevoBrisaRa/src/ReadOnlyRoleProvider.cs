/*
 * Role provider base in which role assignments can't be changed or queried by role. Adding or
 * removing users and finding or listing the users in a role all throw NotSupportedException, so a
 * subclass only has to supply GetRolesForUser.
 */
using System;
using System.Web.Security;

namespace Evdevo.BrisaRa
{
  public abstract class ReadOnlyRoleProvider: RoleProviderBase
  {
    public override void AddUsersToRoles(string[] userNames, string[] roleNames)
    {
      throw new NotSupportedException();
    }

    public override void RemoveUsersFromRoles(string[] userNames, string[] roleNames)
    {
      throw new NotSupportedException();
    }

    public override string[] FindUsersInRole(string roleName, string userNameToMatch)
    {
      throw new NotSupportedException();
    }

    public override string[] GetUsersInRole(string roleName)
    {
      throw new NotSupportedException();
    }
  }
}
