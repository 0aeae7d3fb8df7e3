/*
 * Shared role provider base that takes the full list of role names from Permissions.Provider and
 * answers membership checks through each subclass's GetRolesForUser. Roles can't be created or
 * deleted.
 */
using System;
using System.Web.Security;
using System.Linq;

namespace Evdevo.BrisaRa
{
  public abstract class RoleProviderBase: RoleProvider
  {
    public override string ApplicationName { get; set; }

    public override bool IsUserInRole(string userName, string roleName)
    {
      string[] roles = this.GetRolesForUser(userName);
      // Matching here ignores case, while RoleExists compares exactly; a null list from
      // GetRolesForUser counts as no roles.
      return roles != null && roles.Contains(roleName, StringComparer.InvariantCultureIgnoreCase);
    }

    public override string[] GetAllRoles()
    {
      return Permissions.Provider.GetAllRoleNames();
    }

    public override bool RoleExists(string roleName)
    {
      return Permissions.Provider.GetAllRoleNames().Contains(roleName);
    }

    public override void CreateRole(string roleName)
    {
      throw new NotSupportedException();
    }

    public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
    {
      throw new NotSupportedException();
    }
  }
}
