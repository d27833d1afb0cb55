using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// An interruption of the server task as the execution sees it. Each kind has its own record; the
/// responsible user is filled in after mapping (with a copy), when that user can be found.
/// </summary>
public abstract record ExecutionsInterruptionDto(ExecutionsInterruptionId Id, DateTimeOffset? Completed, ExecutionsUserDto? ResponsibleUser);
