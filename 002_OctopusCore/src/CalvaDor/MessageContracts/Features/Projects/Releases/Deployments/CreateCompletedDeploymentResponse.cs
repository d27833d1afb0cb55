/*
 * Returns the recorded deployment together with its server task, both set by the one public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// The deployment that was recorded and its completed task.
/// </summary>
[MessageContract]
public class CreateCompletedDeploymentResponse
{
    protected CreateCompletedDeploymentResponse()
    {
    }

    public CreateCompletedDeploymentResponse(DeploymentResource deployment, TaskResource task)
    {
        Deployment = deployment;
        Task = task;
    }

    /// <summary>
    /// Both start null until set; [Required] flags either one when missing.
    /// </summary>
    [Required]
    public DeploymentResource Deployment { get; set; } = null!;

    [Required]
    public TaskResource Task { get; set; } = null!;
}
