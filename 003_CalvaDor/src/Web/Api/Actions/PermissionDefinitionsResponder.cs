/*
 * Lists every permission with a description of where it applies, for callers holding
 * ReadPermissions. Each permission is sorted into a class by checking space-only, then
 * system-only, then all-levels. Space-only and mixed entries also get restriction names, made by
 * mapping the permission's scope relationships through GetRestrictionStringForScope. If a
 * permission fits none of the classes, or a scope relationship has no mapping, an exception is
 * thrown and the whole request fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.Actions
{
    public class PermissionDefinitionsResponder : CustomActionResponder<PermissionDefinitionsResponder>
    {
        private readonly IPermissionScopes permissionScopes;
        protected override Permission ActionLevelPermission => Permission.ReadPermissions;

        public PermissionDefinitionsResponder(IPermissionScopes permissionScopes)
        {
            this.permissionScopes = permissionScopes;
        }

        private static readonly OctopusJsonRegistration<Dictionary<Permission, PermissionDescription>> resourceResponse = RegisterReturnedResponse<Dictionary<Permission, PermissionDescription>>(HttpStatusCode.OK);

        protected override IResponseProvider ExecuteRegistered()
        {
            // Sorting by enum name sets the order in which entries are added. ToDictionary throws
            // ArgumentException if the same permission is returned twice.
            var enumValues = PermissionInfo.GetAllPermissions()
                .OrderBy(x => x.ToString())
                .ToDictionary(perm => perm, perm =>
                {
                    // The checks run in this order, so a permission that passed more than one
                    // would be classed by the first match.
                    if (perm.AppliesAtSpaceLevelOnly())
                    {
                        return new SpaceOnlyPermissionDescription
                        {
                            Description = PermissionInfo.GetDescription(perm),
                            SupportedRestrictions = permissionScopes.GetScopeRelationshipsFor(perm).Select(GetRestrictionStringForScope).ToArray()
                        };
                    }

                    // System-only entries carry only a description and have no
                    // SupportedRestrictions.
                    if (perm.AppliesAtSystemLevelOnly())
                    {
                        return new SystemOnlyPermissionDescription
                        {
                            Description = PermissionInfo.GetDescription(perm)
                        };
                    }

                    if (perm.AppliesAtAllLevels())
                    {
                        return new MixedPermissionDescription()
                        {
                            Description = PermissionInfo.GetDescription(perm),
                            SupportedRestrictions = permissionScopes.GetScopeRelationshipsFor(perm).Select(GetRestrictionStringForScope).ToArray()
                        };
                    }

                    throw new InvalidPermissionCategorizationException(perm);
                });
            return resourceResponse.ReturnOctopusJson(this, enumValues);
        }

        /// <summary>
        /// Turns a scope relationship into the lower-case restriction name sent to clients. Tenants
        /// and ProjectsViaTenants both give "tenants", so a permission with both relationships
        /// lists "tenants" twice, because the array is not de-duplicated.
        /// </summary>
        private string GetRestrictionStringForScope(PermissionScopeRelationship scopeRelationship)
        {
            switch (scopeRelationship)
            {
                case PermissionScopeRelationship.Projects:
                    return "projects";
                case PermissionScopeRelationship.ProjectGroups:
                    return "projectgroups";
                case PermissionScopeRelationship.Tenants:
                case PermissionScopeRelationship.ProjectsViaTenants:
                    return "tenants";
                case PermissionScopeRelationship.Environments:
                    return "environments";
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null);
            }
        }
    }

    /// <summary>
    /// Thrown from the dictionary builder when a permission passes none of the three level checks.
    /// </summary>
    public class InvalidPermissionCategorizationException : Exception
    {
        public InvalidPermissionCategorizationException(Permission perm) : base($"Unable to determine correct categorization for {perm}, which is odd. Please make sure the logic in PermissionExtensions makes sense.")
        {
        }
    }
}
