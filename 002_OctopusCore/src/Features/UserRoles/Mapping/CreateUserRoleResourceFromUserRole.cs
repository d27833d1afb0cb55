/*
 * Maps a stored user role to its API resource, adding readable descriptions of its permissions.
 * Space permissions are described together with the scopes they can be restricted to, taken from
 * the injected permission scopes; system permissions get a description only. Both description
 * lists are sorted, and the self link resolves the system user roles route with the role's id.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserRoles.Mapping;

class CreateUserRoleResourceFromUserRole : ICreateUserRoleResourceFromUserRole
{
    private readonly IPermissionScopes permissionScopes;

    public CreateUserRoleResourceFromUserRole(IPermissionScopes permissionScopes)
    {
        this.permissionScopes = permissionScopes;
    }

    public UserRoleResource Create(UserRole source)
    {
        // Last modified by and last modified on come from the role's metadata, not from the role
        // itself.
        var metadata = source.GetMetadata();

        // A space permission with description D and scope relationships A and B becomes "D
        // (restrictable to A, B)"; with none it stays "D". Sorting uses the default string order
        // on the finished text.
        return new UserRoleResource
        {
            Id = source.Id,
            CanBeDeleted = source.CanBeDeleted,
            Description = source.Description,
            GrantedSpacePermissions = source.GetSpacePermissions().ToList(),
            GrantedSystemPermissions = source.GetSystemPermissions().ToList(),
            Name = source.Name,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            SpacePermissionDescriptions = source.GetSpacePermissions()
                .Select(p => new
                {
                    Description = PermissionInfo.GetDescriptionWithLevel(p, false),
                    Restrictions = permissionScopes.GetScopeRelationshipsFor(p)
                })
                .Select(p => p.Restrictions.Any()
                    ? $"{p.Description} (restrictable to {string.Join(", ", p.Restrictions)})"
                    : p.Description)
                .OrderBy(d => d)
                .ToList(),
            SystemPermissionDescriptions = source.GetSystemPermissions()
                .Select(p => PermissionInfo.GetDescriptionWithLevel(p, true))
                .OrderBy(d => d)
                .ToList(),
            Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().UserRoles.Get, new { id = source.Id }, false))
        };
    }
}
