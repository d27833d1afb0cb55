/*
 * Converts the domain connectivity policy into the core service-bus DTO. It sends the raw value of
 * the policy id, the translated skip-machine behavior, the unhealthy-target flag and the result of
 * calling Clone on the target roles.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromDeploymentConnectivityPolicyToCoreDeploymentConnectivityPolicyDto
{
    public static CoreDeploymentConnectivityPolicyDto Map(
        DeploymentConnectivityPolicy deploymentConnectivityPolicy)
    {
        return new CoreDeploymentConnectivityPolicyDto(deploymentConnectivityPolicy.Id.Value,
            Map(deploymentConnectivityPolicy.SkipMachineBehavior),
            deploymentConnectivityPolicy.ExcludeUnhealthyTargets,
            deploymentConnectivityPolicy.TargetRoles.Clone());
    }

    /// <summary>
    /// This private overload of Map is chosen by parameter type. An unknown enum value throws
    /// ArgumentOutOfRangeException carrying the argument name and the value, whereas the reverse
    /// mapper throws InvalidOperationException.
    /// </summary>
    private static CoreSkipMachineBehaviorDto Map(SkipMachineBehavior skipMachineBehavior)
    {
        return skipMachineBehavior switch
        {
            SkipMachineBehavior.None => CoreSkipMachineBehaviorDto.None,
            SkipMachineBehavior.SkipUnavailableMachines => CoreSkipMachineBehaviorDto.SkipUnavailableMachines,
            _ => throw new ArgumentOutOfRangeException(nameof(skipMachineBehavior), skipMachineBehavior, null)
        };
    }
}
