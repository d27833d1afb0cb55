/*
 * Builds a map from every known permission to a description of where that permission applies and
 * which restrictions it supports. Permissions are sorted by their string form before the map is
 * built. Each permission is classified by trying space-only, then system-only, then all-levels,
 * and the first match decides the description type. Space-only and all-levels descriptions list
 * restriction names derived from the permission's scope relationships. System-only descriptions
 * list none. A permission that fits no category throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Permissions.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Security.Roles;

namespace Octopus.Core.Features.Permissions
{
    public class GetPermissionDescriptionsRequestHandler : IHandleRequest<GetPermissionDescriptionsRequest, GetPermissionDescriptionsResponse>
    {
        readonly IPermissionScopes permissionScopes;

        public GetPermissionDescriptionsRequestHandler(IPermissionScopes permissionScopes)
        {
            this.permissionScopes = permissionScopes;
        }

        public async Task<GetPermissionDescriptionsResponse> Handle(GetPermissionDescriptionsRequest request, CancellationToken cancellationToken)
        {
            // Nothing here is awaited; this line only lets the method keep its async signature.
            await Task.CompletedTask;
            return new GetPermissionDescriptionsResponse(
                PermissionInfo.GetAllPermissions()
                    .OrderBy(x => x.ToString())
                    .ToDictionary(
                        perm => perm,
                        perm => GetDescription(perm)
                    )
            );
        }

        PermissionDescription GetDescription(Permission perm)
        {
            // The checks run in this order, so a permission matching more than one category gets
            // the first matching description.
            if (perm.AppliesAtSpaceLevelOnly())
            {
                return new SpaceOnlyPermissionDescription
                {
                    Description = PermissionInfo.GetDescription(perm),
                    SupportedRestrictions = permissionScopes.GetScopeRelationshipsFor(perm).Select(GetRestrictionStringForScope).ToArray()
                };
            }
            // System-level permissions carry no SupportedRestrictions, because nothing scopes
            // them.
            if (perm.AppliesAtSystemLevelOnly())
            {
                return new SystemOnlyPermissionDescription
                {
                    Description = PermissionInfo.GetDescription(perm)
                };
            }
            if (perm.AppliesAtAllLevels())
            {
                return new MixedPermissionDescription
                {
                    Description = PermissionInfo.GetDescription(perm),
                    SupportedRestrictions = permissionScopes.GetScopeRelationshipsFor(perm).Select(GetRestrictionStringForScope).ToArray()
                };
            }
            // Reached only when none of the three category checks holds for the permission.
            throw new InvalidPermissionCategorizationException(perm);
        }

        string GetRestrictionStringForScope(PermissionScopeRelationship scopeRelationship)
        {
            // Maps each scope relationship to its restriction name. Tenants and ProjectsViaTenants
            // both become "tenants", so a permission with both lists "tenants" twice. An unlisted
            // relationship throws ArgumentOutOfRangeException.
            return scopeRelationship switch
            {
                PermissionScopeRelationship.Projects => "projects",
                PermissionScopeRelationship.ProjectGroups => "projectgroups",
                PermissionScopeRelationship.Tenants => "tenants",
                PermissionScopeRelationship.ProjectsViaTenants => "tenants",
                PermissionScopeRelationship.Environments => "environments",
                _ => throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null)
            };
        }

        public class InvalidPermissionCategorizationException : Exception
        {
            public InvalidPermissionCategorizationException(Permission perm) : base(
                $"Unable to determine correct categorization for {perm}, which is odd. Please make sure the logic in PermissionExtensions makes sense."
            )
            { }
        }
    }
}
