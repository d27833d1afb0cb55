using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A guidance interruption (guided failure): the id it is known by outside the task and the
/// outcome that was chosen.
/// </summary>
public record GuidanceInterruptionDto(InterruptionId Id, ExternalInterruptionId ExternalId, DateTimeOffset? Completed, UserDto? ResponsibleUser, GuidanceOutcome Outcome)
    : InterruptionDto(Id, Completed, ResponsibleUser);
