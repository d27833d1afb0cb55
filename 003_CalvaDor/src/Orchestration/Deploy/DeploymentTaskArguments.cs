/*
 * Carries the id of the deployment that a task should run.
 */
namespace CalvaDor.Orchestration.Deploy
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
