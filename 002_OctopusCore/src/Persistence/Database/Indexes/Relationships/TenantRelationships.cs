/*
 * Declares which other stored entities refer to a given tenant. Most links are LINQ predicates
 * over a typed query, comparing the tenant's id, converted with ToTenantId, against a single
 * TenantId field or a collection of tenant ids. Where the reference sits inside serialized JSON,
 * the link is a raw SQL query instead, which for scheduled triggers is followed by an in-memory
 * filter over the rows it returns.
 */
using System.Linq;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    /// <summary>
    /// Holds no state, so every call registers the same set of links.
    /// </summary>
    public class TenantRelationships : IContributeRelationships
    {
        /// <summary>
        /// Every link is added in one fluent chain, each call being made on the value the previous
        /// call returns.
        /// </summary>
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // An account is related when its TenantIds collection contains the converted tenant
            // id.
            relationships.AddRelationship<Tenant, SpaceAccount>(RelationshipIdentifier.AccountToTenant, (tenant, query) => query.Where(account => account.TenantIds.Contains(tenant.Id.ToTenantId())))

                .AddRelationshipFromSql<Tenant, ProjectTrigger>(RelationshipIdentifier.ScheduledTriggerToTenant, tenant =>
                    {
                        // The LIKE over the whole JSON column only narrows candidates by text. The
                        // second lambda then keeps only triggers whose action is a
                        // ScopedDeploymentAction or RunRunbookAction listing this tenant, so rows
                        // where the id appears elsewhere are dropped.
                        return $"SELECT * FROM ProjectTrigger WHERE [JSON] LIKE {tenant.Id.ToLikeParameter()}";
                    },
                    (tenant, projectTriggers) =>
                        projectTriggers.Where(t =>
                            (t.Action is ScopedDeploymentAction scopedAction && scopedAction.TenantIds.Contains(tenant.Id.ToTenantId())
                            || (t.Action is RunRunbookAction runbookAction && runbookAction.TenantIds.Contains(tenant.Id.ToTenantId())))))

                .AddRelationship<Tenant, DashboardConfiguration>(RelationshipIdentifier.DashboardConfigurationToTenant, (tenant, query) => query.Where(d => d.IncludedTenantIds.Contains(tenant.Id.ToTenantId())))

                .AddRelationship<Tenant, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToTenant, (tenant, query) => query.Where(t => t.TenantIds.Contains(tenant.Id.ToTenantId())))

                .AddRelationship<Tenant, ScopedUserRole>(RelationshipIdentifier.ScopedUserRoleToTenant, (tenant, query) => query.Where(scopedUserRole => scopedUserRole.TenantsInScope.Any(r => r.TenantId == tenant.Id.ToTenantId())))

                .AddRelationshipFromSql<Tenant, Project>(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToTenant, tenant =>
                    {
                        // Builds the JSON text of a TenantId property. For example, id Tenants-1
                        // gives "TenantId":"Tenants-1", so the match targets that property rather
                        // than any occurrence of the id.
                        var propertyEntry =
                            "\"TenantId\":\"" + tenant.Id + "\"";
                        var tenantId = propertyEntry.ToLikeParameter();
                        // No in-memory filter follows, so every project whose JSON contains that
                        // property text is returned as related.
                        return $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {tenantId}";
                    })
                .AddRelationship<Tenant, Deployment, DeploymentId>(RelationshipIdentifier.DeploymentToTenant, (tenant, query) => query.Where(d => d.TenantId == tenant.Id.ToTenantId()))

                .AddRelationship<Tenant, TenantVariable>(RelationshipIdentifier.TenantVariableToTenant, (tenant, query) => query.Where(v => v.TenantId == tenant.Id.ToTenantId()))

                .AddRelationship<Tenant, RunbookRun>(RelationshipIdentifier.RunbookRunToTenant, (tenant, query) => query.Where(d => d.TenantId == tenant.Id.ToTenantId()))

                .AddRelationship<Tenant, InsightsReport, InsightsReportId>(RelationshipIdentifier.InsightsReportToTenant, (tenant, query) => query.Where(ir => ir.TenantIds.Contains(tenant.Id.ToTenantId())))

                .AddRelationshipFromSql<Tenant, DeploymentFreeze, DeploymentFreezeId>(
                    RelationshipIdentifier.DeploymentFreezeToTenant,
                    tenant => $@"SELECT * FROM dbo.DeploymentFreeze
WHERE Id IN (
    SELECT
        df.Id
    FROM
        [dbo].[DeploymentFreeze] df
    CROSS APPLY
        OPENJSON(df.[JSON], '$.{nameof(DeploymentFreeze.TenantProjectEnvironmentScope)}') AS {nameof(DeploymentFreeze.TenantProjectEnvironmentScope)}
    WHERE
        JSON_VALUE({nameof(DeploymentFreeze.TenantProjectEnvironmentScope)}.[Value], '$.TenantId') = {tenant.Id}
)");
        }
    }
}
