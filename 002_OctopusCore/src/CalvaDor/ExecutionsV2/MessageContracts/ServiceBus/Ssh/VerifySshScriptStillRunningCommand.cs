using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;

/// <summary>
/// Sent to arrive later and check that a script on an SSH target still reports progress: it
/// carries how many progress reports had arrived when it was sent.
/// </summary>
public record VerifySshScriptStillRunningCommand(
    CalamariExecutionId CalamariExecutionId,
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    int UpdatesReceivedCountSnapshot) : ICommand, IVerifyLongRunningOperationCommand, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
