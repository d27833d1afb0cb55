/*
 * Rebuilds a machine package cache retention policy from its DTO. The strategy and both units are
 * mapped first, and then the strategy chooses a factory. Default and FreeSpace pass the quantities
 * and the possibly empty units as overrides. Quantities needs both units. Any other strategy value
 * gives null. For that reason the method has no NotNullIfNotNull attribute: a non-null DTO can
 * still give null.
 */
using System;
using Octopus.Core.Model.Policies;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using MachinePackageCacheRetentionStrategy = Octopus.Core.Model.Policies.MachinePackageCacheRetentionStrategy;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageCacheRetentionPolicyDtoToMachinePackageCacheRetentionPolicy
{
    public static MachinePackageCacheRetentionPolicy? Map(MachinePackageCacheRetentionPolicyDto? dto)
    {
        // A null DTO gives null before any mapping runs.
        if (dto is null)
            return null;

        var strategy =
            MapFromMachinePackageCacheRetentionStrategyDtoToMachinePackageCacheRetentionStrategy.Map(dto.Strategy);
        var packageUnit =
            MapFromMachinePackageCacheRetentionUnitDtoToMachinePackageCacheRetentionUnit.Map(dto.PackageUnit);
        var versionUnit =
            MapFromMachinePackageCacheRetentionUnitDtoToMachinePackageCacheRetentionUnit.Map(dto.VersionUnit);

        // The switch compares against the core policies enum, which the alias at the top of the
        // file pins down.
        return strategy switch
        {
            MachinePackageCacheRetentionStrategy.Default => MachinePackageCacheRetentionPolicy
                .CreateDefaultPolicyWithOverrides(
                    dto.QuantityOfPackagesToKeep,
                    packageUnit,
                    dto.QuantityOfVersionsToKeep,
                    versionUnit),

            MachinePackageCacheRetentionStrategy.FreeSpace => MachinePackageCacheRetentionPolicy
                .CreateFreeSpacePolicyWithOverrides(
                    dto.QuantityOfPackagesToKeep,
                    packageUnit,
                    dto.QuantityOfVersionsToKeep,
                    versionUnit),

            MachinePackageCacheRetentionStrategy.Quantities => packageUnit.HasValue && versionUnit.HasValue
                ? MachinePackageCacheRetentionPolicy.CreateQuantitiesPolicy(
                    dto.QuantityOfPackagesToKeep,
                    packageUnit.Value,
                    dto.QuantityOfVersionsToKeep,
                    versionUnit.Value)
                : throw new InvalidOperationException(
                    "Quantities strategy requires both packageUnit and versionUnit to be specified"),

            _ => null
        };
    }
}
