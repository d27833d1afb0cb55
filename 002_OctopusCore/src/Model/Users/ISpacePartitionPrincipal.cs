using System.Collections.Generic;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Users;

/// <summary>
/// Provides an interface that can switch between a System or a Space (partition) principal
/// The space principal has the users permissions applied for a particular space,
/// whereas the system principal provides simple access to system permissions.
/// Note that there should be no "unapply" permissions, e.g. a system administrator is not given default access to a space,
/// because they may not be part of any space.
/// </summary>
public interface ISpacePartitionPrincipal : ISinglePartitionPrincipal, IRootPrincipal
{
    /// <summary>
    /// Entry point for building permission queries.
    /// </summary>
    PermissionsQueryBuilder When { get; }
    bool HasAnyPermissions();
    /// <summary>
    /// Gives restricted grants for the given permission.
    /// </summary>
    IEnumerable<RestrictedGrant> GetRestrictions(Permission permission);
    IList<string> GetTeams();
    /// <summary>
    /// Checks membership of a role, given by its role id.
    /// </summary>
    bool IsInRole(string roleId);
}
