/*
 * Carries the identifier of the deployment that a deployment server task works on.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class DeploymentTaskArguments
    {
        public DeploymentTaskArguments(string deploymentId)
        {
            DeploymentId = deploymentId;
        }

        public string DeploymentId { get; }
    }
}
