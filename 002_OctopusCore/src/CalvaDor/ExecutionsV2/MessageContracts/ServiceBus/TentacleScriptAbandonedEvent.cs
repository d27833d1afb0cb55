using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A script whose status could no longer be read has been given up on; the machine (directly or
/// through its worker) is asked to cancel it, with the command context of the failed check.
/// </summary>
public record TentacleScriptAbandonedEvent(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    MachineId MachineId,
    WorkerDto? WorkerArguments,
    CommandContextDto? CommandContext) : IEvent, IHaveProcessExecutionId;
