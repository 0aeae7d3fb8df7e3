/*
 * Contract for adding and removing many users to many roles by name arrays, and for looking up a
 * user's roles, with a cache flag, or a role's users.
 */
using System.Security.Permissions;
using System.Web.Security;
using Evdevo.BrisaRa;

namespace Evdevo.BrisaRa {
  public interface IRoleMembershipProvider {
    void AddUsersToRoles(string[] userNames, string[] roleNames);

    void RemoveUsersFromRoles(string[] userNames, string[] roleNames);

    string[] GetRolesForUser(string userName, bool useCache);

    string[] GetUsersInRole(string roleName);
  }
}
