using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// No worker could be leased to acquire a package; carries the error's message.
/// </summary>
public record WorkerLeasingFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    Instant CreatedAt,
    string ErrorMessage,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
