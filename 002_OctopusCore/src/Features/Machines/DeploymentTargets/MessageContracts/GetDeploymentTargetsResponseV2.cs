/*
 * Answers GetDeploymentTargetsRequestV2 with a PaginatedCollection of targets and a map from
 * health status name to target count. Unlike the first response, it implements IResponse.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetsResponseV2 : IResponse
{
    protected GetDeploymentTargetsResponseV2()
    {
    }

    public GetDeploymentTargetsResponseV2(
        PaginatedCollection<MachineResource> deploymentTargets,
        Dictionary<string, int> targetCountPerHealthStatus)
    {
        DeploymentTargets = deploymentTargets;
        TargetCountPerHealthStatus = targetCountPerHealthStatus;
    }

    [Required]
    public PaginatedCollection<MachineResource> DeploymentTargets { get; set; } = null!;

    /// <summary>
    /// The collection expression starts this as an empty dictionary, so it is not null even after
    /// the empty constructor. The other constructor replaces it with the caller's dictionary.
    /// </summary>
    [Required]
    public Dictionary<string, int> TargetCountPerHealthStatus { get; set; } = [];
}
