using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A deprecated feature was used, by the id of the deprecation usage to record.
/// </summary>
public record DeprecationUsedServiceBusEvent(string DeprecationUsageId) : IEvent;
