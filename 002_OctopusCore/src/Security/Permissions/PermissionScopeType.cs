/*
 * The four scope kinds, numbered 0 to 3, with Projects first.
 */
namespace Octopus.Core.Security.Permissions;

public enum PermissionScopeType
{
    Projects,
    ProjectGroups,
    Tenants,
    Environments
}
