/*
 * Converts a domain-model package-cache retention strategy into the message-contract enum, the
 * reverse of the DTO-to-domain mapper. The input is not nullable, so there is no null shortcut and
 * every result is a concrete value.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using MachinePackageCacheRetentionStrategyDomainModel = Octopus.Core.Model.Policies.MachinePackageCacheRetentionStrategy;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageCacheRetentionStrategyToMachinePackageCacheRetentionStrategyDto
{
    public static MachinePackageCacheRetentionStrategy Map(MachinePackageCacheRetentionStrategyDomainModel machinePackageCacheRetentionStrategy)
    {
        // Any member added to the domain enum falls to the discard arm and throws
        // NotSupportedException until an arm is added here.
        return machinePackageCacheRetentionStrategy switch
        {
            MachinePackageCacheRetentionStrategyDomainModel.Default => MachinePackageCacheRetentionStrategy.Default,
            MachinePackageCacheRetentionStrategyDomainModel.FreeSpace => MachinePackageCacheRetentionStrategy.FreeSpace,
            MachinePackageCacheRetentionStrategyDomainModel.Quantities => MachinePackageCacheRetentionStrategy.Quantities,
            _ => throw new NotSupportedException($"Unsupported MachinePackageCacheRetentionStrategy value: {machinePackageCacheRetentionStrategy}")
        };
    }
}
