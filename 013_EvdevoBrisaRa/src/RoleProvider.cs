/*
 * ASP.NET role provider that takes role names from the permission provider and hands user
 * membership to the configured membership provider, cast to IRoleMembershipProvider. Creating,
 * deleting and searching roles are not supported and throw NotSupportedException.
 */
using System;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;

namespace Evdevo.BrisaRa
{
    public class RoleProvider : System.Web.Security.RoleProvider
    {
        /// <summary>
        /// The value is stored but nothing here reads it.
        /// </summary>
        public override string ApplicationName
        {
            get;
            set;
        }

        public override bool IsUserInRole(string userName, string roleName)
        {
            var roles = GetRolesForUser(userName);
            // Role names are compared case-insensitively here. RoleExists uses the default string
            // comparison, which is case-sensitive.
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

        public override string[] FindUsersInRole(string roleName, string userNameToMatch)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The cast throws InvalidCastException when Membership.Provider does not implement
        /// IRoleMembershipProvider; the same holds for the other membership calls below.
        /// </summary>
        public override void AddUsersToRoles(string[] userNames, string[] roleNames)
        {
            ((IRoleMembershipProvider)Membership.Provider).AddUsersToRoles(userNames, roleNames);
        }

        public override void RemoveUsersFromRoles(string[] userNames, string[] roleNames)
        {
            ((IRoleMembershipProvider)Membership.Provider).RemoveUsersFromRoles(userNames, roleNames);
        }

        public override string[] GetRolesForUser(string userName)
        {
            // The true second argument is passed through unchanged; what it means is up to the
            // membership provider.
            return ((IRoleMembershipProvider)Membership.Provider).GetRolesForUser(userName, true);
        }

        /// <summary>
        /// Membership answers come from the membership provider, while the role list comes from the
        /// permission provider, so the two can hold different role names.
        /// </summary>
        public override string[] GetUsersInRole(string roleName)
        {
            return ((IRoleMembershipProvider)Membership.Provider).GetUsersInRole(roleName);
        }
    }
}
