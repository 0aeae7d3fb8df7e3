/*
 * Returns as roles the configured role names that match the Windows groups of the current
 * request's user, caching the result under the user's SID.
 */
using System;
using System.Security.Principal;
using System.Web;
using System.Linq;

namespace Evdevo.BrisaRa
{
  public class WindowsRoleProvider: ReadOnlyRoleProvider
  {
    public override string[] GetRolesForUser(string userName)
    {
      // The userName argument is not consulted; roles come from the identity on the current
      // request, and anonymous or non-Windows users get an empty array.
      WindowsIdentity windowsIdentity = HttpContext.Current.User.Identity as WindowsIdentity;
      if (windowsIdentity == null || windowsIdentity.User == null || windowsIdentity.IsAnonymous)
        return new string[0];

      string cacheKey = "UserRoles:" + windowsIdentity.User;
      string[] roles = (string[])SecurityCacheManager.Lookup(cacheKey);
      if (roles == null)
      {
        string[] ntGroupNames = windowsIdentity.Groups.Translate(typeof(NTAccount)).OfType<object>().Select(o => o.ToString()).ToArray();
        string[] roleNames = Permissions.Provider.GetAllRoleNames();
        // A role matches a group by its whole name or by the part after the domain backslash,
        // ignoring case, so role Sales matches group DOMAIN\sales; the result is sorted.
        roles = roleNames.Where(
          rn => ntGroupNames.Any(
            gn => string.Equals(rn, gn, StringComparison.InvariantCultureIgnoreCase) || gn.EndsWith("\\" + rn, StringComparison.InvariantCultureIgnoreCase)
          )
        ).OrderBy(rn => rn).ToArray();

        SecurityCacheManager.Insert(cacheKey, roles);
      }

      return roles;
    }
  }
}
