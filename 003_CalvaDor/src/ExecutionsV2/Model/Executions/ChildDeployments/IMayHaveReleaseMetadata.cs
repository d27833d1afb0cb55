/*
 * Describes an execution that may carry release metadata: a description, an optional child
 * deployment URL, optional child task and deployment ids, and a wait flag. SetChildServerTaskId
 * supplies the child task id after construction.
 */
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public interface IMayHaveReleaseMetadata
{
    string ReleaseDescription { get; }
    string? ChildDeploymentWebUrl { get; }
    ServerTaskId? ChildServerTaskId { get; }
    DeploymentId? DeploymentId { get; }
    bool ShouldWait { get; }
    void SetChildServerTaskId(ServerTaskId childServerTaskId);
}
