/*
 * Converts a project DeploymentConnectivityPolicy into the Executions policy in two steps. It
 * first maps to the DTO through the aliased Octopus.Core mapper, then from that DTO through the
 * DTO-to-Executions mapper.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.Projects;
using MapFromDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto = Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeploymentConnectivityPolicyToExecutionsDeploymentConnectivityPolicy
{
    /// <summary>
    /// The Executions policy is built only from the DTO, so any field the intermediate DTO does not
    /// carry is dropped along the way.
    /// </summary>
    public static Octopus.Core.ExecutionsV2.Connectivity.DeploymentConnectivityPolicy Map(DeploymentConnectivityPolicy deploymentConnectivityPolicy)
        => MapFromDeploymentConnectivityPolicyDtoToExecutionsDeploymentConnectivityPolicy.Map(MapFromDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto.Map(deploymentConnectivityPolicy));
}
