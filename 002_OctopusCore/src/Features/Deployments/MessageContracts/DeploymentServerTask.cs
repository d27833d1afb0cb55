/*
 * Pairs a deployment id with a server task id. Neither property has a setter, so only the public
 * constructor assigns them.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Deployments.MessageContracts;

public class DeploymentServerTask
{
    protected DeploymentServerTask()
    {
    }

    public DeploymentServerTask(DeploymentId deploymentId, ServerTaskId serverTaskId)
    {
        this.DeploymentId = deploymentId;
        this.ServerTaskId = serverTaskId;
    }

    [Required]
    public DeploymentId DeploymentId { get; }

    [Required]
    public ServerTaskId ServerTaskId { get; }
}
