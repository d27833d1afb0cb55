/*
 * Rebuilds a MachinePrecheck from its DTO by copying the six values positionally. A null input
 * returns null, and the attribute tells nullable analysis that a non-null input yields a non-null
 * result. This is the reverse of the mapper in the next file.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromMachinePrecheckDtoToMachinePrecheck
{
    [return: NotNullIfNotNull("workerArgumentsPrecheck")]
    public static MachinePrecheck? Map(MachinePrecheckDto? workerArgumentsPrecheck)
    {
        if (workerArgumentsPrecheck == null)
        {
            return null;
        }

        return new MachinePrecheck(
            workerArgumentsPrecheck.OperatingSystemMajorVersion,
            workerArgumentsPrecheck.OperatingSystemMinorVersion,
            workerArgumentsPrecheck.OperatingSystemName,
            workerArgumentsPrecheck.Architecture,
            workerArgumentsPrecheck.SupportsSetSid,
            workerArgumentsPrecheck.BootstrapperName);
    }
}
