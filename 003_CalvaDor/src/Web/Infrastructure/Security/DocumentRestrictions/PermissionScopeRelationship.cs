/*
 * Names five permission scope relationships: projects, project groups, tenants, environments, and
 * projects via tenants.
 */
namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public enum PermissionScopeRelationship
    {
        Projects,
        ProjectGroups,
        Tenants,
        Environments,
        ProjectsViaTenants
    }
}
