/*
 * Registers, on a relationship registry, each kind of stored record that points at a given
 * project, together with a rule for finding those records from that project. Most rules are LINQ
 * filters wrapped in RefineBeforeEnumeration, which take the project and a query over the related
 * type and narrow the query by the project's id. One rule is instead a raw SQL query built with
 * FormattableStringFactory. The class only declares these links; the registry that receives them
 * decides when each rule runs.
 */
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Octopus.Core.Features.DeploymentFreezes;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using ProjectTrigger = Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    /// <summary>
    /// Holds no state; all of its work is done by its one method. Most filters match a record's
    /// ProjectId against the project's id converted by ToProjectId. DeploymentProcess, the
    /// owner-based DeploymentFreeze link and TenantVariable instead compare OwnerId with the
    /// unconverted proj.Id. Some registrations also name an id type as a third type argument, while
    /// others omit it.
    /// </summary>
    public class ProjectRelationships : IContributeRelationships
    {
        /// <summary>
        /// Calls are chained, so each AddRelationship returns the same registry. The dashboard link
        /// is declared with Project as its source type, and its filter compares against a project
        /// id.
        /// </summary>
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Tenant and ScopedUserRole match when any nested entry names the project. The
            // variable set is matched by an id derived from the project id, not by a project
            // field. DeploymentFreeze is registered twice. The SQL form reads each freeze's JSON
            // and keeps those whose ProjectEnvironmentScope object has the project id as a key, or
            // whose TenantProjectEnvironmentScope holds an entry with that ProjectId. UNION drops
            // duplicate rows, so a freeze that matches both scopes appears once. project.Id is
            // passed twice to fill {0} and {1}. The second form checks OwnerId instead.
            relationships.AddRelationship<Project, Project>(RelationshipIdentifier.ClonedProjectToProject, new RefineBeforeEnumeration<Project, Project>((proj, query) => query.Where(p => p.ClonedFromProjectId == proj.Id)))
                .AddRelationship<Project, DashboardConfiguration>(RelationshipIdentifier.DashboardConfigurationToProject, new RefineBeforeEnumeration<Project, DashboardConfiguration>((project, query) => query.Where(d => d.IncludedProjectIds.Contains(project.Id.ToProjectId()))))
                .AddRelationship<Project, Deployment, DeploymentId>(RelationshipIdentifier.DeploymentToProject, new RefineBeforeEnumeration<Project, Deployment>((proj, query) => query.Where(d => d.ProjectId == proj.Id.ToProjectId())))
                .AddRelationship<Project, ProjectTrigger.ProjectTrigger>(RelationshipIdentifier.ProjectTriggerToProject, new RefineBeforeEnumeration<Project, ProjectTrigger.ProjectTrigger>((proj, query) => query.Where(d => d.ProjectId == proj.Id.ToProjectId())))
                .AddRelationship<Project, DeploymentProcess, DeploymentProcessIdentifier>(RelationshipIdentifier.DeploymentProcessToProject, new RefineBeforeEnumeration<Project, DeploymentProcess>((proj, query) => query.Where(d => d.OwnerId == proj.Id)))
                .AddRelationship<Project, DeploymentSettings, DeploymentSettingsIdentifier>(RelationshipIdentifier.DeploymentSettingsToProject, new RefineBeforeEnumeration<Project, DeploymentSettings>((project, query) => query.Where(d => d.ProjectId == project.Id.ToProjectId())))
                .AddRelationship<Project, Runbook, RunbookIdentifier>(RelationshipIdentifier.RunbookToProject, new RefineBeforeEnumeration<Project, Runbook>((proj, query) => query.Where(d => d.ProjectId == proj.Id.ToProjectId())))
                .AddRelationship<Project, Interruption>(RelationshipIdentifier.InterruptionToProject, new RefineBeforeEnumeration<Project, Interruption>((proj, query) => query.Where(d => d.ProjectId == proj.Id.ToProjectId())))
                .AddRelationship<Project, Tenant>(RelationshipIdentifier.TenantToProject, new RefineBeforeEnumeration<Project, Tenant>((proj, query) => query.Where(t => t.ProjectEnvironments.Any(p => p.ProjectId == proj.Id.ToProjectId()))))
                .AddRelationship<Project, Release, ReleaseId>(RelationshipIdentifier.ReleaseToProject, new RefineBeforeEnumeration<Project, Release>((proj, query) => query.Where(d => d.ProjectId == proj.Id.ToProjectId())))
                .AddRelationship<Project, Channel>(RelationshipIdentifier.ChannelToProject, new RefineBeforeEnumeration<Project, Channel>((proj, query) => query.Where(d => d.ProjectId == proj.Id.ToProjectId())))
                .AddRelationship<Project, ScopedUserRole>(RelationshipIdentifier.ScopedUserRoleToProject, new RefineBeforeEnumeration<Project, ScopedUserRole>((project, query) => query.Where(scopedUserRole => scopedUserRole.ProjectsInScope.Any(r => r.ProjectId == project.Id.ToProjectId()))))
                .AddRelationship<Project, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.VariableSetToProject, new RefineBeforeEnumeration<Project, VariableSet>((proj, query) => query.Where(d => d.Id == VariableSetDatabaseId.DeriveFromProjectId(proj.Id.ToProjectId()))))
                .AddRelationship<Project, InsightsReport, InsightsReportId>(RelationshipIdentifier.InsightsReportToProject, new RefineBeforeEnumeration<Project, InsightsReport>((proj, query) => query.Where(ir => ir.ProjectIds.Contains(proj.Id.ToProjectId()))))
                .AddRelationshipFromSql<Project, DeploymentFreeze, DeploymentFreezeId>(RelationshipIdentifier.DeploymentFreezeToProject, project => FormattableStringFactory.Create(@"SELECT * FROM dbo.DeploymentFreeze
WHERE Id IN (
    SELECT
        df.Id
    FROM
        [dbo].[DeploymentFreeze] df
    CROSS APPLY
        OPENJSON(df.[JSON], '$.ProjectEnvironmentScope') AS projectEnvironmentScope
    WHERE
        projectEnvironmentScope.[Key] = {0}
)
UNION
SELECT * FROM dbo.DeploymentFreeze
WHERE Id IN (
    SELECT
        df.Id
    FROM
        [dbo].[DeploymentFreeze] df
    CROSS APPLY
        OPENJSON(df.[JSON], '$.TenantProjectEnvironmentScope') AS TenantProjectEnvironmentScope
    WHERE
        JSON_VALUE(TenantProjectEnvironmentScope.[Value], '$.ProjectId') = {1}
)", project.Id, project.Id))
                .AddRelationship<Project, DeploymentFreeze, DeploymentFreezeId>(RelationshipIdentifier.ProjectDeploymentFreezeToProject, new RefineBeforeEnumeration<Project, DeploymentFreeze>((project, query) => query.Where(d => d.OwnerId == project.Id)))
                .AddRelationship<Project, TenantVariable>(RelationshipIdentifier.TenantVariableToProject, new RefineBeforeEnumeration<Project, TenantVariable>((proj, query) => query.Where(tv => tv.OwnerId == proj.Id)));
        }
    }
}
