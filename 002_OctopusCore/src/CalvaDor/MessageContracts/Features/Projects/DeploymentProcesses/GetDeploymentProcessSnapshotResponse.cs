/*
 * Returns the deployment process read by id, as the reply to GetDeploymentProcessSnapshotRequest.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// The deployment process that was asked for.
/// </summary>
[MessageContract]
public class GetDeploymentProcessSnapshotResponse
{
    protected GetDeploymentProcessSnapshotResponse()
    {
    }

    public GetDeploymentProcessSnapshotResponse(DeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    /// <summary>
    /// Null until set; [Required] flags a reply built without it.
    /// </summary>
    [Required]
    public DeploymentProcessResource DeploymentProcess { get; set; } = default!;
}
