using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// An interruption as the executions side sees one. Each kind of interruption has its own record;
/// the responsible user is filled in after mapping, when that user can be found.
/// </summary>
public abstract record InterruptionDto(InterruptionId Id, DateTimeOffset? Completed, UserDto? ResponsibleUser);
