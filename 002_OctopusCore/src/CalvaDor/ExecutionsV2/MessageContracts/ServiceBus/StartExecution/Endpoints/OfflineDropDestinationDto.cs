namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

/// <summary>
/// Where an offline drop writes its bundle: the kind of destination and, for a folder, its path.
/// </summary>
public record OfflineDropDestinationDto(ExecutionsOfflineDropDestinationType OfflineDropDestinationType, string? DropFolderPath);
