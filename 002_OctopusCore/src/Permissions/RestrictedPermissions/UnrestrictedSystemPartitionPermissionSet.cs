/*
 * System-partition permission set that allows every permission and every role. Its authorization
 * hash contribution is the full list of Permission enum names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Permissions.RestrictedPermissions
{
    /// <summary>
    /// Holds system restricted items
    /// </summary>
    public sealed class UnrestrictedSystemPartitionPermissionSet : ISystemPartitionPermissionSet
    {
        public bool HasPermission(Permission systemPermission)
        {
            return true;
        }

        public void ContributeToAuthorizationHash(StreamWriter writer)
        {
            // Writes every Permission value, so the hash changes whenever the enum gains or loses
            // members.
            foreach (var permission in Permissions) writer.Write(permission);
        }

        public bool IsInRole(string roleId)
        {
            return true;
        }

        /// <summary>
        /// Select is deferred, so the enum names are re-read and parsed each time Permissions is
        /// enumerated.
        /// </summary>
        static readonly IEnumerable<Resources.Permission> Permissions = typeof(Resources.Permission).GetEnumNames().Select(p => p.ToEnum<Resources.Permission>());
    }
}
