/*
 * Links a Deployment to the variable set named by its ManifestVariableSetId and to the server task
 * named by its TaskId. Both use equality on the dependent's own Id column.
 */
using Nevermore;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class DeploymentRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The lookup runs against VariableSet.[Id] using the deployment's
            // ManifestVariableSetId, so the link follows the id the deployment holds.
            relationships.AddRelationship<Deployment, VariableSet>(
                RelationshipIdentifier.DeploymentToVariableSet,
                (deploy, query) => query.Where("[Id] = @manifest").Parameter("manifest", deploy.ManifestVariableSetId));

            // Same shape as the variable set lookup: ServerTask.[Id] is compared with
            // deploy.TaskId.
            relationships.AddRelationship<Deployment, ServerTask>(
                RelationshipIdentifier.DeploymentToTask,
                (deploy, query) => query.Where("[Id] = @taskId").Parameter("taskId", deploy.TaskId));
        }
    }
}
