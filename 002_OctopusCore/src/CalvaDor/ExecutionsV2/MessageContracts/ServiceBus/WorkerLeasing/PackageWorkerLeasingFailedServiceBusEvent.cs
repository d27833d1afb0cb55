using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// No package worker could be leased; carries the error's message.
/// </summary>
public record PackageWorkerLeasingFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    Instant CreatedAt,
    string ErrorMessage,
    string ActionId,
    MachineId DeploymentTargetOnBehalfOf) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
