/*
 * Lists each document type that can refer to a DeploymentEnvironment, with a SQL filter built from
 * the environment's Id. Some filters use equality on an EnvironmentId column. Some use
 * LikePipedParameter on an id-list column such as EnvironmentIds or RelatedDocumentIds. The rest
 * search the serialized [JSON] text. Two registrations, ProjectTrigger and Lifecycle, pass a
 * second delegate that filters the loaded documents after the SQL text match.
 */
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class DeploymentEnvironmentRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The JSON LIKE matches any trigger whose text contains the id anywhere. The second
            // delegate keeps only triggers whose action actually names this environment.
            relationships.AddRelationship<DeploymentEnvironment, ProjectTrigger>(
                RelationshipIdentifier.ScheduledTriggerToEnvironment,
                (env, query) => query.Where("[JSON] LIKE @envId").LikeParameter("envId", env.Id),
                (env, projectTriggers) => projectTriggers
                    .Where(t =>
                    {
                        // Check if the deploy new release or deploy latest release actions point to this environment
                        var deployAction = t.Action as DeployNewReleaseAction;
                        // A DeployNewReleaseAction matches on its EnvironmentId. Any other action
                        // type falls through to the DeployLatestReleaseAction check.
                        if (deployAction != null && env.Id.Equals(deployAction.EnvironmentId)) return true;

                        var deployLatestAction = t.Action as DeployLatestReleaseAction;
                        // A DeployLatestReleaseAction matches when the environment is its source
                        // or its destination. For example, promoting from A to B links the trigger
                        // to both A and B. Any other action type returns false.
                        return deployLatestAction != null && (env.Id.Equals(deployLatestAction.DestinationEnvironmentId) || env.Id.Equals(deployLatestAction.SourceEnvironmentId));
                    })
                );

            // Uses column-level LIKE through LikePipedParameter, the same form used below for the
            // EnvironmentIds and RelatedDocumentIds columns.
            relationships.AddRelationship<DeploymentEnvironment, DashboardConfiguration>(
                RelationshipIdentifier.DashboardConfigurationToEnvironment,
                (env, query) => query.Where("[IncludedEnvironmentIds] LIKE @docId").LikePipedParameter("docId", env.Id));

            relationships.AddRelationship<DeploymentEnvironment, Deployment>(
                RelationshipIdentifier.DeploymentToEnvironment,
                (env, query) => query.Where("[EnvironmentId] = @docId").Parameter("docId", env.Id));

            // Only deployment processes with [IsFrozen] = 0 are related, so frozen rows that
            // contain the id are left out.
            relationships.AddRelationship<DeploymentEnvironment, DeploymentProcess>(
                RelationshipIdentifier.DeploymentProcessToEnvironment,
                (env, query) => query.Where("[RelatedDocumentIds] LIKE @env AND [IsFrozen] = 0").LikePipedParameter("env", env.Id));

            relationships.AddRelationship<DeploymentEnvironment, Interruption>(
                RelationshipIdentifier.InterruptionToEnvironment,
                (env, query) => query.Where("[EnvironmentId] = @docId").Parameter("docId", env.Id));

            relationships.AddRelationship<DeploymentEnvironment, Model.Machines.DeploymentTargets.DeploymentTarget>(
                RelationshipIdentifier.DeploymentTargetToEnvironment,
                (env, query) => query.Where("[EnvironmentIds] LIKE @envId").LikePipedParameter("envId", env.Id));

            relationships.AddRelationship<DeploymentEnvironment, Account>(
                RelationshipIdentifier.AccountToEnvironment,
                (env, query) => query.Where("[EnvironmentIds] LIKE @envId").LikePipedParameter("envId", env.Id));

            // The JSON text match only narrows the candidates. The second delegate collects the
            // automatic and optional deployment targets of every phase into a ReferenceCollection.
            // It keeps a lifecycle only if that collection contains the environment Id, so a text
            // match found anywhere else is dropped.
            relationships.AddRelationship<DeploymentEnvironment, Lifecycle>(
                RelationshipIdentifier.LifecycleToEnvironment,
                (env, query) => query.Where("[JSON] LIKE @envId").LikeParameter("envId", env.Id),
                (env, lifecycles) => lifecycles
                    .Select(lifecycle => new
                    {
                        lifecycle,
                        environments = new ReferenceCollection(lifecycle.Phases.SelectMany(phase => phase.AutomaticDeploymentTargets.Concat(phase.OptionalDeploymentTargets)))
                    })
                    .Where(a => a.environments.Contains(env.Id))
                    .Select(a => a.lifecycle)
                );

            // Wrapping the id in double quotes matches it as a whole JSON string value. So
            // "Environments-1" in quotes does not match inside "Environments-10".
            relationships.AddRelationship<DeploymentEnvironment, ScopedUserRole>(
                RelationshipIdentifier.ScopedUserRoleToEnvironment,
                (env, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", "\"" + env.Id + "\""));

            relationships.AddRelationship<DeploymentEnvironment, VariableSet>(
                RelationshipIdentifier.VariableSetToEnvironment,
                (env, query) => query.Where("[RelatedDocumentIds] LIKE @envId AND [IsFrozen] = 0").LikePipedParameter("envId", env.Id));

            // The pattern includes the "EnvironmentId": property name, so a project matches only
            // where an EnvironmentId entry holds exactly this id, not any other mention of it.
            relationships.AddRelationship<DeploymentEnvironment, Octopus.Core.Model.Projects.Project>(
                RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToEnvironment,
                (environment, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", "\"EnvironmentId\":\"" + environment.Id + "\""));

            relationships.AddRelationship<DeploymentEnvironment, Octopus.Core.Model.Tenants.Tenant>(
                RelationshipIdentifier.TenantToEnvironment,
                (env, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", "\"" + env.Id + "\""));

            // Searches for the bare id with no quotes and no second delegate. This gives a wider
            // text match than the ScheduledTriggerToEnvironment registration above.
            relationships.AddRelationship<DeploymentEnvironment, ProjectTrigger>(
                RelationshipIdentifier.ProjectTriggerToEnvironment,
                (env, query) => query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", env.Id));

            // TenantVariable rows carry one EnvironmentId column, so plain equality is enough
            // here, as it is for Deployment and Interruption.
            relationships.AddRelationship<DeploymentEnvironment, Octopus.Core.Model.Variables.TenantVariable>(
                RelationshipIdentifier.TenantVariableToEnvironment,
                (env, query) => query.Where("[EnvironmentId] = @docId").Parameter("docId", env.Id));
        }
    }
}
