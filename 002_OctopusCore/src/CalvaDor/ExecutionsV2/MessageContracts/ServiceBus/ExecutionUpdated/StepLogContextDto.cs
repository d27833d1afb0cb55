using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;

/// <summary>
/// A step's place in the task log: its slug and the correlation id of its log block.
/// </summary>
public record StepLogContextDto(string Slug, CorrelationId CorrelationId);
