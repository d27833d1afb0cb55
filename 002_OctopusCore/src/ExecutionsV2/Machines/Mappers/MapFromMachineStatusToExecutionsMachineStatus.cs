/*
 * Maps the model's machine status to the executions enum. The nullable overload returns null when
 * no value is present and otherwise delegates to the non-nullable overload. That overload
 * translates four statuses by name and throws InvalidOperationException naming any other value.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromMachineStatusToExecutionsMachineStatus
{
    public static ExecutionsMachineStatus? Map(MachineStatus? mode)
    {
        if (!mode.HasValue)
        {
            return default;
        }

        return Map(mode.Value);
    }

    public static ExecutionsMachineStatus Map(MachineStatus mode)
        => mode switch
        {
            MachineStatus.NeedsUpgrade => ExecutionsMachineStatus.NeedsUpgrade,
            MachineStatus.Online => ExecutionsMachineStatus.Online,
            MachineStatus.Unavailable => ExecutionsMachineStatus.Unavailable,
            MachineStatus.HasWarnings => ExecutionsMachineStatus.HasWarnings,
            _ => throw new InvalidOperationException($"Unable to map {mode} to ExecutionsMachineStatus")
        };
}
