using System.Collections.Generic;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.UserPermissions;

/// <summary>
/// A user's teams and space and system permissions, with whether each part covers everything the user holds.
/// </summary>
public class UserPermissionSet
{
    public Dictionary<Permission, List<UserPermissionRestriction>?> SpacePermissions { get; set; } = new();
    public List<Permission> SystemPermissions { get; set; } = new();
    public List<ProjectedTeamReferenceDataItem> Teams { get; set; } = new();
    public bool IsTeamsComplete { get; set; }
    public bool IsPermissionsComplete { get; set; }
}
