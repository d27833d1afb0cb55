/*
 * Registers, with the relationship registry passed in, three links from an ephemeral deployment
 * environment to the deployments, runbook runs and interruptions that point at it. Each link is a
 * filter over the dependent records, keyed on their EnvironmentId.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class EphemeralDeploymentEnvironmentRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The ephemeral environment's id is converted with ToDeploymentEnvironmentId so it can
            // be compared with the EnvironmentId each dependent holds; only the Deployment link
            // also names its id type, DeploymentId.
            relationships
                .AddRelationship<EphemeralDeploymentEnvironment, Deployment, DeploymentId>(
                    RelationshipIdentifier.DeploymentToEphemeralEnvironment,
                    (env, query) => query.Where(d => d.EnvironmentId == env.Id.ToDeploymentEnvironmentId()))
                .AddRelationship<EphemeralDeploymentEnvironment, RunbookRun>(
                    RelationshipIdentifier.RunbookRunToEphemeralEnvironment,
                    (env, query) => query.Where(d => d.EnvironmentId == env.Id.ToDeploymentEnvironmentId()))
                .AddRelationship<EphemeralDeploymentEnvironment, Interruption>(
                    RelationshipIdentifier.InterruptionToEphemeralEnvironment,
                    (env, query) => query.Where(d => d.EnvironmentId == env.Id.ToDeploymentEnvironmentId()))
                ;
        }
    }
}
