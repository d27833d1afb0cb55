/*
 * Builds a MachinePrecheckDto from a MachinePrecheck by copying the six values positionally. It
 * returns null for null input, and its attribute tells nullable analysis that a non-null input
 * gives a non-null result.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromMachinePrecheckToMachinePrecheckDto
{
    [return: NotNullIfNotNull("machinePrecheck")]
    public static MachinePrecheckDto? Map(MachinePrecheck? machinePrecheck)
    {
        if(machinePrecheck == null)
        {
            return null;
        }

        return new MachinePrecheckDto(
            machinePrecheck.OperatingSystemMajorVersion,
            machinePrecheck.OperatingSystemMinorVersion,
            machinePrecheck.OperatingSystemName,
            machinePrecheck.Architecture,
            machinePrecheck.SupportsSetSid,
            machinePrecheck.BootstrapperName);
    }
}
