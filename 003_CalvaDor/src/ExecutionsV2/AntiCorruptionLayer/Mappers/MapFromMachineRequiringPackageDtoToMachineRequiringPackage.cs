/*
 * Rebuilds a domain machine-requiring-package from its message DTO, mapping the destination
 * machine and each deployment target it is needed for. A null DTO gives null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachineRequiringPackageDtoToMachineRequiringPackage
{
    [return: NotNullIfNotNull("dto")]
    public static MachineRequiringPackage? Map(MachineRequiringPackageDto? dto)
    {
        if (dto is null) return null;

        var destinationMachine = MapFromExecutionsMachineDtoToExecutionsMachine.Map(dto.DestinationMachine);

        // Collecting into a hash set collapses targets that compare equal under the target type's
        // equality, so repeated entries in the DTO array appear once.
        var inContextOf = dto.InContextOf
            .Select(MapFromExecutionsDeploymentTargetDtoToExecutionsDeploymentTarget.Map)
            .ToHashSet();

        return new MachineRequiringPackage(destinationMachine, inContextOf);
    }
}
