/*
 * Converts an optional package-cache retention strategy from the service-bus message contract into
 * the domain-model enum, one member to its match. A missing value gives null, and any value
 * outside Default, FreeSpace and Quantities throws.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using MachinePackageCacheRetentionStrategyDomainModel = Octopus.Core.Model.Policies.MachinePackageCacheRetentionStrategy;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageCacheRetentionStrategyDtoToMachinePackageCacheRetentionStrategy
{
    public static MachinePackageCacheRetentionStrategyDomainModel? Map(MachinePackageCacheRetentionStrategy? machinePackageCacheRetentionStrategy)
    {
        // Returning early keeps null from reaching the discard arm, which would otherwise turn an
        // absent strategy into an exception.
        if (!machinePackageCacheRetentionStrategy.HasValue)
            return null;

        return machinePackageCacheRetentionStrategy switch
        {
            MachinePackageCacheRetentionStrategy.Default => MachinePackageCacheRetentionStrategyDomainModel.Default,
            MachinePackageCacheRetentionStrategy.FreeSpace => MachinePackageCacheRetentionStrategyDomainModel.FreeSpace,
            MachinePackageCacheRetentionStrategy.Quantities => MachinePackageCacheRetentionStrategyDomainModel.Quantities,
            _ => throw new NotSupportedException($"Unsupported MachinePackageCacheRetentionStrategy value: {machinePackageCacheRetentionStrategy}")
        };
    }
}
