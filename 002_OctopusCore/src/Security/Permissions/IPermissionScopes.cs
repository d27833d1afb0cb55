/*
 * Maps a Permission to the scope relationships that apply to it.
 */
namespace Octopus.Core.Security.Permissions;

public interface IPermissionScopes
{
    PermissionScopeRelationship[] GetScopeRelationshipsFor(Resources.Permission permission);
}
