using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Where a planned step writes its task log: the correlation id of its log block.
/// </summary>
public record PlannedStepLogContextDto(CorrelationId CorrelationId);
