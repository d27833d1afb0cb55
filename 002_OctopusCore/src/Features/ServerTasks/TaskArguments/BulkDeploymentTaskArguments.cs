/*
 * Carries the bulk deployment ID as task arguments; the value is set at construction and is
 * read-only.
 */
namespace Octopus.Core.Features.ServerTasks.TaskArguments
{
    public class BulkDeploymentTaskArguments
    {
        public BulkDeploymentTaskArguments(string bulkDeploymentId)
        {
            BulkDeploymentId = bulkDeploymentId;
        }

        public string BulkDeploymentId { get; }
    }
}
