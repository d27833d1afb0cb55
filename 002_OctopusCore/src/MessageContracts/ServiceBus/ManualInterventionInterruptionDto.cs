using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A manual intervention: whether it was approved (null while nobody has answered) and the notes
/// entered with the answer.
/// </summary>
public record ManualInterventionInterruptionDto(InterruptionId Id, DateTimeOffset? Completed, UserDto? ResponsibleUser, bool? CanProceed, string? Notes)
    : InterruptionDto(Id, Completed, ResponsibleUser);
