/*
 * Converts an optional retention unit from the message contract into the domain-model unit. Null
 * passes through as null.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using MachinePackageCacheRetentionUnitDomainModel = Octopus.Core.Model.Policies.MachinePackageCacheRetentionUnit;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePackageCacheRetentionUnitDtoToMachinePackageCacheRetentionUnit
{
    public static MachinePackageCacheRetentionUnitDomainModel? Map(MachinePackageCacheRetentionUnit? machinePackageCacheRetentionUnit)
    {
        if (!machinePackageCacheRetentionUnit.HasValue)
            return null;

        // Day is the only unit mapped, so any other value, such as a newly added unit, throws
        // NotSupportedException.
        return machinePackageCacheRetentionUnit.Value switch
        {
            MachinePackageCacheRetentionUnit.Day => MachinePackageCacheRetentionUnitDomainModel.Day,
            _ => throw new NotSupportedException($"Unsupported MachinePackageCacheRetentionUnit value: {machinePackageCacheRetentionUnit}")
        };
    }
}
