/*
 * Scope kinds returned per permission by IDbPermissionScopes; Projects is value 0.
 */
namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public enum PermissionScopeRelationshipForLvsMigration
    {
        Projects,
        ProjectGroups,
        Tenants,
        Environments,
        ProjectsViaTenants
    }
}
