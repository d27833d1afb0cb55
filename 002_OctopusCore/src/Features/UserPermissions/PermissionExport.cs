/*
 * Flattens one permission grant into plain strings for export: the space id's value, the
 * permission's text, and each restriction list joined by "|".
 */
using System.Collections.Generic;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserPermissions;

public class PermissionExport
{
    public PermissionExport(
        SpaceId? spaceId,
        Permission permission,
        IEnumerable<string> restrictedToEnvironmentNames,
        IEnumerable<string> restrictedToProjectNames,
        IEnumerable<string> restrictedToTenantNames,
        IEnumerable<string> restrictedToProjectGroupNames)
    {
        // A null space id gives a null SpaceId.
        SpaceId = spaceId?.Value;
        Permission = permission.ToString();

        // For example, environment names Dev and Prod become "Dev|Prod". An empty list gives an
        // empty string, and a null sequence makes string.Join throw.
        RestrictedToEnvironmentNames = string.Join("|", restrictedToEnvironmentNames);
        RestrictedToProjectNames = string.Join("|", restrictedToProjectNames);
        RestrictedToTenantNames = string.Join("|", restrictedToTenantNames);
        RestrictedToProjectGroupNames = string.Join("|", restrictedToProjectGroupNames);
    }

    public string Permission { get; }

    public string RestrictedToEnvironmentNames { get; }

    public string RestrictedToProjectNames { get; }

    public string RestrictedToTenantNames { get; }
    public string RestrictedToProjectGroupNames { get; }

    public string? SpaceId { get; }
}
