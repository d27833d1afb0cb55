/*
 * Maps the prefix of a document id group to its permission scope type, returning null for prefixes
 * that name no scope.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Core.Security.Permissions
{
    public static class PermissionScopeTypeConverter
    {
        public static PermissionScopeType? TryConvertToScopeType(string documentIdGroupPrefix)
        {
            // Matching ignores case, so "Projects" and "PROJECTS" both give
            // PermissionScopeType.Projects. The map is rebuilt on each call.
            var idPrefixToScopeTypeMap = new Dictionary<string, PermissionScopeType>(StringComparer.OrdinalIgnoreCase)
            {
                {"projects", PermissionScopeType.Projects},
                {"projectgroups", PermissionScopeType.ProjectGroups},
                {"tenants", PermissionScopeType.Tenants},
                {"environments", PermissionScopeType.Environments}
            };

            return !idPrefixToScopeTypeMap.ContainsKey(documentIdGroupPrefix) 
                ? null 
                : new PermissionScopeType?(idPrefixToScopeTypeMap[documentIdGroupPrefix]);
        }
    }
}
