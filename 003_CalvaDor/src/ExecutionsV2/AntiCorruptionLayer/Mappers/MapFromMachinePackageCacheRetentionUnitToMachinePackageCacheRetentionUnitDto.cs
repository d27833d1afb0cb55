/*
 * Converts an optional domain retention unit into the message-contract unit, the reverse of the
 * DTO-to-domain unit mapper.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using MachinePackageCacheRetentionUnitDomainModel = Octopus.Core.Model.Policies.MachinePackageCacheRetentionUnit;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageCacheRetentionUnitToMachinePackageCacheRetentionUnitDto
{
    public static MachinePackageCacheRetentionUnit? Map(MachinePackageCacheRetentionUnitDomainModel? machinePackageCacheRetentionUnit)
    {
        if (!machinePackageCacheRetentionUnit.HasValue)
            return null;

        // Only Day has an arm, so every other member ends in NotSupportedException and null never
        // reaches this switch.
        return machinePackageCacheRetentionUnit.Value switch
        {
            MachinePackageCacheRetentionUnitDomainModel.Day => MachinePackageCacheRetentionUnit.Day,
            _ => throw new NotSupportedException($"Unsupported MachinePackageCacheRetentionUnit value: {machinePackageCacheRetentionUnit}")
        };
    }
}
