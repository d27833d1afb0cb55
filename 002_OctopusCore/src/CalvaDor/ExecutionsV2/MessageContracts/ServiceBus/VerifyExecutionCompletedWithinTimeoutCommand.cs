using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Sent to arrive when an action's timeout runs out, to check whether the action completed in time.
/// </summary>
public record VerifyExecutionCompletedWithinTimeoutCommand(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionTimeoutExecutionId ActionTimeoutExecutionId,
    string PlannedActionId,
    MachineId? DeploymentTargetOnBehalfOfId) : ICommand, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
