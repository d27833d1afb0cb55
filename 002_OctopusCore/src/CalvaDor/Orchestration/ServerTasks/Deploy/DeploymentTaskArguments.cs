/*
 * Holds the single deployment id that a deployment server task acts on; it is set once in the
 * constructor and has no setter.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class DeploymentTaskArguments
    {
        public DeploymentTaskArguments(DeploymentId deploymentId)
        {
            DeploymentId = deploymentId;
        }

        public DeploymentId DeploymentId { get; }
    }
}
