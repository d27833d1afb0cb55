namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A user as executions see one (who deployed, who took an interruption).
/// </summary>
public record ExecutionsUserDto(string Id, string Username, string DisplayName, string EmailAddress);
