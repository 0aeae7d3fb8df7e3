/*
 * Abstract store for roles and their permission entries. The XML implementation loads a role
 * collection from the file named in app settings and serves every read and write under a lock on
 * that collection. Saving replaces the whole collection, writes it back to the file and
 * invalidates the security cache, so cached per-role entries are rebuilt from the new roles.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evdevo.BrisaRa
{
    public abstract class PermissionProvider
    {
        public abstract Role[] GetAllRoles();
        public abstract string[] GetAllRoleNames();
        public abstract IEnumerable<PermissionEntry> GetEntriesForRole(string role);
        public abstract void SaveRoles(IEnumerable<Role> roles);
    }

    public class XmlPermissionProvider : PermissionProvider
    {
        /// <summary>
        /// Used both as the data and as the lock object; it is assigned only in the constructor, so
        /// every method locks the same object.
        /// </summary>
        RoleCollection roles;

        public XmlPermissionProvider()
        {
            // The role file path is checked before anything is loaded.
            AppSettingsCache.RoleFilePath.AssertNonNull();

            roles = XmlSerializerUtility.GetApplicationInstance<RoleCollection>(AppSettingsCache.RoleFilePath);
        }

        public override IEnumerable<PermissionEntry> GetEntriesForRole(string roleName)
        {
            Role role;

            lock(this.roles)
            {
                role = roles.TryGetValue(roleName);
                // An unknown role name yields an empty array rather than null, so callers can
                // flatten the results without null checks.
                return role == null ? new PermissionEntry[0] : role.PermissionEntries;
            }
        }

        public override Role[] GetAllRoles()
        {
            Role[] roles;

            lock(this.roles)
            {
                // The roles are copied to an array inside the lock, so callers iterate the copy
                // without holding the lock.
                roles = this.roles.ToArray();
            }

            return roles;
        }

        public override string[] GetAllRoleNames()
        {
            string[] roleNames;

            lock(roles)
            {
                roleNames = roles.Select(r => r.Name).ToArray();
            }

            return roleNames;
        }

        public override void SaveRoles(IEnumerable<Role> roles)
        {
            lock(this.roles)
            {
                this.roles.Clear();

                // A null argument leaves the collection empty, and that empty set is what gets
                // saved.
                if(roles != null)
                {
                    roles.ForEach(r => this.roles.Add(r));
                }

                XmlSerializerUtility.SafeSave(this.roles, AppSettingsCache.RoleFilePath);

                // Invalidation runs after the save, so the next permission lookup rebuilds its
                // entries from the saved roles.
                SecurityCacheManager.Invalidate();
            }
        }
    }
}
