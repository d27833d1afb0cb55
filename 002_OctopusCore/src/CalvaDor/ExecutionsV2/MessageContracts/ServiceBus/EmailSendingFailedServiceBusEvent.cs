using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// An action's email could not be sent, with the error.
/// </summary>
public record EmailSendingFailedServiceBusEvent(
    EmailId EmailId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    KnownExecutionErrorDto Error) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
