/*
 * The same four scopes as PermissionScopeType plus ProjectsViaTenants; this is not a flags enum.
 */
namespace Octopus.Core.Security.Permissions;

public enum PermissionScopeRelationship
{
    Projects,
    ProjectGroups,
    Tenants,
    Environments,
    ProjectsViaTenants
}
