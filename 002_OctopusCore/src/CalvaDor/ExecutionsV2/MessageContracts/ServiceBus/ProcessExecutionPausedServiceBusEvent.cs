using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A process execution has paused; its plan is persisted and its server task queued again.
/// </summary>
public record ProcessExecutionPausedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    ExecutionPlanPersistenceDetailsDto ExecutionPlanPersistenceDetailsDto) : IEvent, IHaveProcessExecutionId;
