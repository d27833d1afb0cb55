using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Sent to arrive when a delay within a step's execution is over; the delay with the same id completes.
/// </summary>
public record DelayCompletedSideEffect(
    DelayExecutionId DelayExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
