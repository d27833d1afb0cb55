using System.Collections.Generic;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserPermissions;

/// <summary>
/// Both permission getters take only a user id, so the result reflects the user as a whole.
/// </summary>
public interface IUserPermissionService
{
    UserPermissionSet GetUserPermissions(UserId userId);

    UserPermissionSet GetUserPermissionsConfiguration(UserId userId);

    /// <summary>
    /// Used to export a user's effective permissions when exporting user accounts.
    /// </summary>
    List<PermissionExport> GetUserPermissionsExport(UserId userId);

    /// <summary>
    /// Checks one system-level permission, not space-scoped ones.
    /// </summary>
    bool HasSystemPermission(UserId userId, Permission systemPermission);
}
