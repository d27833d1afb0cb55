namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A user as the executions side sees one: id, username, display name and email address, copied
/// when the message is built.
/// </summary>
public record UserDto(string Id, string Username, string DisplayName, string EmailAddress);
