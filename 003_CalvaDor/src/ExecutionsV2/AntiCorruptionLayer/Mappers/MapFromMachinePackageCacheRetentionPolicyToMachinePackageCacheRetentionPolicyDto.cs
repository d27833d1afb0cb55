/*
 * Converts a machine package cache retention policy into its DTO. The strategy and both units go
 * through enum mappers, and the two quantities are copied. A null policy gives a null DTO.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageCacheRetentionPolicyToMachinePackageCacheRetentionPolicyDto
{
    [return: NotNullIfNotNull(nameof(policy))]
    public static MachinePackageCacheRetentionPolicyDto? Map(MachinePackageCacheRetentionPolicy? policy)
    {
        if (policy is null)
            return null;

        return new MachinePackageCacheRetentionPolicyDto(
            MapFromMachinePackageCacheRetentionStrategyToMachinePackageCacheRetentionStrategyDto.Map(policy.Strategy),
            policy.QuantityOfPackagesToKeep,
            MapFromMachinePackageCacheRetentionUnitToMachinePackageCacheRetentionUnitDto.Map(policy.PackageUnit),
            policy.QuantityOfVersionsToKeep,
            MapFromMachinePackageCacheRetentionUnitToMachinePackageCacheRetentionUnitDto.Map(policy.VersionUnit));
    }
}
