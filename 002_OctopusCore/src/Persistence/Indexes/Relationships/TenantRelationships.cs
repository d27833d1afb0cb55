/*
 * Registers, for a tenant being deleted, how to find each kind of document that refers to it
 * through a SQL filter keyed on the tenant's id. Most filters match a pipe-delimited id column
 * through LikePipedParameter. Others search the raw JSON text through LikeParameter, and
 * deployments compare a single column for equality. Each AddRelationship call returns an object
 * that accepts the next, which lets the registrations chain.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class TenantRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationship<Tenant, Account>(RelationshipIdentifier.AccountToTenant,
                    (tenant, query) => query.Where("[TenantIds] LIKE @tenantId").LikePipedParameter("tenantId", tenant.Id))
                .AddRelationship<Tenant, ProjectTrigger>(RelationshipIdentifier.ScheduledTriggerToTenant, (tenant, query) => query.Where("[JSON] LIKE @tenantId").LikeParameter("tenantId", tenant.Id),
                    (tenant, projectTriggers) => projectTriggers.Where(t => t.Action is ScopedDeploymentAction a && a.TenantIds.Contains(tenant.Id)))
                .AddRelationship<Tenant, DashboardConfiguration>(RelationshipIdentifier.DashboardConfigurationToTenant,
                    (tenant, query) => query.Where("[IncludedTenantIds] LIKE @tenantId").LikePipedParameter("tenantId", tenant.Id))
                .AddRelationship<Tenant, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToTenant,
                    (tenant, query) => query.Where("[TenantIds] LIKE @tenantId").LikePipedParameter("tenantId", tenant.Id))
                .AddRelationship<Tenant, ScopedUserRole>(RelationshipIdentifier.ScopedUserRoleToTenant,
                    (tenant, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", "\"" + tenant.Id + "\""))
                .AddRelationship<Tenant, Project>(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToTenant, (tenant, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", "\"TenantId\":\"" + tenant.Id + "\""))
                .AddRelationship<Tenant, Model.Projects.Deployment>(RelationshipIdentifier.DeploymentToTenant,
                    (tenant, query) => query.Where("[TenantId] = @tenantId").Parameter("tenantId", tenant.Id));
        }
    }
}
