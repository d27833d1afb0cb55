/*
 * Converts a connectivity policy that arrives as a core message DTO into the domain
 * DeploymentConnectivityPolicy. The unhealthy-target flag and target roles are passed through
 * unchanged, and the skip-machine enum is translated value by value.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromCoreDeploymentConnectivityPolicyDtoToDeploymentConnectivityPolicyDto
{
    public static DeploymentConnectivityPolicy Map(this CoreDeploymentConnectivityPolicyDto dto)
    {
        return new DeploymentConnectivityPolicy(
            ToSkipMachineBehavior(dto.SkipMachineBehavior),
            dto.ExcludeUnhealthyTargets,
            dto.TargetRoles
        );
    }

    private static SkipMachineBehavior ToSkipMachineBehavior(CoreSkipMachineBehaviorDto dto)
    {
        // Each known DTO value maps to the domain value of the same name. Any other value, such as
        // an undefined integer cast to the enum, throws InvalidOperationException rather than
        // falling back to a default.
        return dto switch
        {
            CoreSkipMachineBehaviorDto.None => SkipMachineBehavior.None,
            CoreSkipMachineBehaviorDto.SkipUnavailableMachines => SkipMachineBehavior.SkipUnavailableMachines,
            _ => throw new InvalidOperationException($"Unable to map {dto} to SkipMachineBehavior")
        };
    }
}
