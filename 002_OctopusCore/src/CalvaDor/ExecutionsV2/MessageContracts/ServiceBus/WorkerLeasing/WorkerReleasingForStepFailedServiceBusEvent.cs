using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// The worker leased for an action of a step could not be released, with the error.
/// </summary>
public record WorkerReleasingForStepFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    WorkerReleasingExecutionId WorkerReleasingExecutionId,
    Instant CreatedAt,
    KnownExecutionErrorDto Error,
    ActionExecutionId ActionExecutionId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
