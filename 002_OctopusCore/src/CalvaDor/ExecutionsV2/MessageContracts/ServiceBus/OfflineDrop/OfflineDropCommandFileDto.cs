namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// A file to write into an offline drop: its path and its contents (none for an empty file).
/// </summary>
public record OfflineDropCommandFileDto(string Path, string? Contents);
