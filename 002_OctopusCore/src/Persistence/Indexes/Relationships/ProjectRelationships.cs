/*
 * Registers the documents linked to a project, so they can be found from a project instance. Each
 * entry pairs a relationship identifier with a filter over the related document's table. The
 * filter is built from the project's Id or, for its variable set, from its VariableSetId.
 */
using Nevermore;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;
using static Octopus.Core.Persistence.Deletion.RelationshipIdentifier;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    /// <summary>
    /// Adds the project relationships to an IHaveRelationships registry and holds no state of its
    /// own.
    /// </summary>
    public class ProjectRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Each AddRelationship call returns an object that takes the next call, so the calls
            // chain. Each lambda narrows a query over the second type argument with a
            // parameterised WHERE. Most lambdas compare a key column to the project Id. Dashboard
            // and tenant columns are matched with LIKE through LikePipedParameter. Scoped user
            // roles are found by searching the JSON text for the id in double quotes, so an id
            // such as A-1 is not matched inside A-10. The variable set is matched the other way
            // round: its own Id against the project's VariableSetId.
            relationships
                .AddRelationship<Project, Project>(ClonedProjectToProject,
                    (proj, query) => query.Where("[ClonedFromProjectId] = @id").Parameter("id", proj.Id))
                .AddRelationship<Project, DashboardConfiguration>(DashboardConfigurationToProject,
                    (proj, query) => query.Where("[IncludedProjectIds] LIKE @docId").LikePipedParameter("docId", proj.Id))
                .AddRelationship<Project, Deployment>(DeploymentToProject,
                    (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id))
                .AddRelationship<Project, ProjectTrigger>(ProjectTriggerToProject,
                    (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id))
                .AddRelationship<Project, DeploymentProcess>(DeploymentProcessToProject,
                    (project, query) => query.Where("[OwnerId] = @docId").Parameter("docId", project.Id))
                .AddRelationship<Project, Interruption>(InterruptionToProject,
                    (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id))
                .AddRelationship<Project, Tenant>(TenantToProject,
                    (proj, query) => query.Where("[ProjectIds] LIKE @projectId").LikePipedParameter("projectId", proj.Id))
                .AddRelationship<Project, Release>(ReleaseToProject,
                    (proj, query) => query.Where("[ProjectId] = @docId").Parameter("docId", proj.Id))
                .AddRelationship<Project, Channel>(ChannelToProject,
                    (proj, query) => query.Where("[ProjectId] = @projectId").Parameter("projectId", proj.Id))
                .AddRelationship<Project, ScopedUserRole>(ScopedUserRoleToProject,
                    (project, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", $"\"{project.Id}\""))
                .AddRelationship<Project, VariableSet>(VariableSetToProject,
                    (proj, query) => query.Where("[Id] = @docId").Parameter("docId", proj.VariableSetId));
        }
    }
}
