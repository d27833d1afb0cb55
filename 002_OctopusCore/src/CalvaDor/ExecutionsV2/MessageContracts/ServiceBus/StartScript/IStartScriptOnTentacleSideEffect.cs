using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;

/// <summary>
/// A side effect that starts a script on a machine (directly or through its worker): which
/// script execution it is and where the started or failed event goes back to.
/// </summary>
public interface IStartScriptOnTentacleSideEffect
{
    ScriptExecutionId ScriptExecutionId { get; }
    ProcessExecutionId ProcessExecutionId { get; }
    StepExecutionId StepExecutionId { get; }
    MachineExecutionId MachineExecutionId { get; }
    ActionExecutionId ActionExecutionId { get; }
    CalamariExecutionId CalamariExecutionId { get; }
    MachineId MachineId { get; }
    CalamariExecutionPhase? CalamariExecutionPhase { get; }
    WorkerDto? WorkerDto { get; }
    string? ActionId { get; }
    MachineId? DeploymentTargetOnBehalfOf { get; }
    CorrelationId TaskLogCorrelationId { get; }
}
