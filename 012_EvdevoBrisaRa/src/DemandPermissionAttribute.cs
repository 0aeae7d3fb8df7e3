using System;

namespace Evdevo.BrisaRa
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class DemandPermissionAttribute : Attribute
    {
        /// <summary>
        /// Holds only the permission name; the check is done wherever the attribute is read.
        /// </summary>
        public DemandPermissionAttribute(string permissionName)
        {
            PermissionName = permissionName;
        }

        public string PermissionName { get; set; }
    }
}
