/*
 * Static permission checks for the current request's user. A user's entries come from the roles
 * the role provider reports, merged across roles from the permission provider and cached per role
 * list. A request is granted when at least one entry matches and no matching entry denies it. The
 * Assert overloads then either throw a SecurityException or end the response with status 401,
 * chosen by the flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evdevo.BrisaRa
{
    public static class Permissions
    {
        /// <summary>
        /// One provider for the app domain, created when the class is first used; its constructor
        /// loads the role file.
        /// </summary>
        public static readonly PermissionProvider       Provider                            = new XmlPermissionProvider();

        public static void AssertPermission(string permissionName, bool throwOrEnd)
        {
            var entriesForUser = GetEntriesForUser();
            AssertPermission(permissionName, entriesForUser, throwOrEnd);
        }

        public static void AssertPermission(string permissionName, IEnumerable<PermissionEntry> entries, bool throwOrEnd)
        {
            AssertPermission(new PermissionRequest { Name = permissionName }, entries, throwOrEnd);
        }

        public static void AssertPermission(PermissionRequest request, bool throwOrEnd)
        {
            var entriesForUser = GetEntriesForUser();
            AssertPermission(request, entriesForUser, throwOrEnd);
        }

        public static void AssertPermission(PermissionRequest request, IEnumerable<PermissionEntry> entries, bool throwOrEnd)
        {
            if(HasPermission(request, entries))
            {
                return;
            }

            if(throwOrEnd)
            {
                throw new SecurityException("Needs permission.");
            }

            // Response.End ends the request, so code after the Assert call does not run for a user
            // who is refused.
            var context = HttpContext.Current;
            context.Response.StatusCode = 401;
            context.Response.End();
        }

        public static bool HasPermission(string permissionName)
        {
            return HasPermission(new PermissionRequest { Name = permissionName });
        }

        public static bool HasPermission(PermissionRequest request)
        {
            var entriesForUser = GetEntriesForUser();
            return HasPermission(request, entriesForUser);
        }

        public static bool HasPermission(string permissionName, IEnumerable<PermissionEntry> entries)
        {
            return HasPermission(new PermissionRequest { Name = permissionName }, entries);
        }

        /// <summary>
        /// A matching Deny wins wherever it appears. For example, entries [matching Allow, matching
        /// Deny] return false at the second entry, [matching Allow, non-matching entry] return
        /// true, and no matches at all return false.
        /// </summary>
        public static bool HasPermission(PermissionRequest request, IEnumerable<PermissionEntry> entries)
        {
            request.AssertArgumentNonNull();
            entries.AssertArgumentNonNull();

            bool hasPermission = false;

            foreach(var entry in entries)
            {
                if(!entry.IsMatch(request))
                {
                    continue;
                }

                if(entry.AccessControlType == AccessControlType.Deny)
                {
                    return false;
                }

                hasPermission = true;
            }

            return hasPermission;
        }

        public static IEnumerable<PermissionEntry> GetEntriesForUser()
        {
            var userName = HttpContext.Current.User.Identity.Name;

            // Anonymous users, whose name is empty, get no entries, so every check fails for them.
            if(string.IsNullOrEmpty(userName))
            {
                return new PermissionEntry[0];
            }

            var rolesForUser = Roles.Provider.GetRolesForUser(userName);
            return GetEntriesForRoles(rolesForUser);
        }

        public static IEnumerable<PermissionEntry> GetEntriesForRoles(string[] roleNames)
        {
            roleNames.AssertArgumentNonNull();

            // The key follows the order of the role names: roles A and B give
            // "RolesPermissions:A,B", while B and A get a separate cache entry.
            var key = "RolesPermissions:" + string.Join(",", roleNames);
            var entries = (IEnumerable<PermissionEntry>)SecurityCacheManager.Lookup(key);

            if(entries == null)
            {
                // Distinct drops entries shared by several roles, and ToArray fixes the result
                // before it is cached so the query is not run again.
                entries = roleNames.SelectMany(r => Provider.GetEntriesForRole(r)).Distinct().ToArray();
                // The entry is cached against the Security dependency, so SaveRoles clears it.
                SecurityCacheManager.Insert(key, entries);
            }

            return entries;
        }
    }
}
