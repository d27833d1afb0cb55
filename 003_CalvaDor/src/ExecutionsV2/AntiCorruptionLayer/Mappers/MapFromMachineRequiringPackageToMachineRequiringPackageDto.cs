/*
 * Turns a domain machine-requiring-package into its message DTO, mapping the destination machine
 * and every context target through their own mappers. Null input returns null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachineRequiringPackageToMachineRequiringPackageDto
{
    [return: NotNullIfNotNull("machineRequiringPackage")]
    public static MachineRequiringPackageDto? Map(MachineRequiringPackage? machineRequiringPackage)
    {
        if (machineRequiringPackage is null) return null;

        var destinationMachine = MapFromExecutionsMachineToExecutionsMachineDto.Map(machineRequiringPackage.DestinationMachine);
        // The targets become an array for the DTO in the collection's enumeration order; the
        // reverse mapper puts them back into a set.
        var inContextOf = machineRequiringPackage.InContextOf
            .Select(MapFromExecutionsDeploymentTargetToExecutionsDeploymentTargetDto.Map)
            .ToArray();

        return new MachineRequiringPackageDto(destinationMachine, inContextOf);
    }
}
