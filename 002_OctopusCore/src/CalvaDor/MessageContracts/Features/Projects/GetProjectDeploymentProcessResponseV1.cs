/*
 * Wraps a project's deployment process as one required resource, set through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Wraps the deployment process that was read.
/// </summary>
[MessageContract]
public class GetProjectDeploymentProcessResponseV1
{
    protected GetProjectDeploymentProcessResponseV1()
    {
    }

    public GetProjectDeploymentProcessResponseV1(DeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    /// <summary>
    /// Null until the constructor or a setter fills it.
    /// </summary>
    [Required]
    public DeploymentProcessResource DeploymentProcess { get; set; } = null!;
}
