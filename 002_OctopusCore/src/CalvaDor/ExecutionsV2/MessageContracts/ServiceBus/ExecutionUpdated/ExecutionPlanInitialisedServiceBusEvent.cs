using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;

/// <summary>
/// A process execution's plan has been initialised and is to be persisted.
/// </summary>
public record ExecutionPlanInitialisedServiceBusEvent(ExecutionPlanPersistenceDetailsDto ExecutionPlanPersistenceDetailsDto) : IEvent;
