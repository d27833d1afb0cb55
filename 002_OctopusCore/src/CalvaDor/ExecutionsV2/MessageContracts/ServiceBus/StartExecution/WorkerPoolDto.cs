namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A worker pool of the execution's space, as the start message carries it.
/// </summary>
public record WorkerPoolDto(string Id, string Name, bool IsDefault);
