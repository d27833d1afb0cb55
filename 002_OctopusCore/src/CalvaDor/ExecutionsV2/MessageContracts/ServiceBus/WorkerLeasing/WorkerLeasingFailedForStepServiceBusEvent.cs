using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// No worker could be leased for an action of a step, with the error.
/// </summary>
public record WorkerLeasingFailedForStepServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    WorkerLeasingExecutionId WorkerLeasingExecutionId,
    Instant CreatedAt,
    KnownExecutionErrorDto Error,
    ActionExecutionId ActionExecutionId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
