using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// A user role as the API carries it: the space and system permissions it grants, with readable
/// descriptions of each, and whether it may be deleted.
/// </summary>
public class UserRoleResource : Resource
{
    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public bool CanBeDeleted { get; set; }

    public List<Permission> GrantedSpacePermissions { get; set; } = new();

    public List<Permission> GrantedSystemPermissions { get; set; } = new();

    public List<string> SpacePermissionDescriptions { get; set; } = new();

    public List<string> SystemPermissionDescriptions { get; set; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
