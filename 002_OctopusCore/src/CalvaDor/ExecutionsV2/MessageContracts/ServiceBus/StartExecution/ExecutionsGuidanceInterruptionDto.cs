using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A guided-failure prompt, known to the execution by its external id; the outcome is null while
/// nobody has chosen one.
/// </summary>
public record ExecutionsGuidanceInterruptionDto(
    ExecutionsInterruptionId Id,
    ExternalInterruptionId ExternalId,
    DateTimeOffset? Completed,
    ExecutionsUserDto? ResponsibleUser,
    ExecutionsGuidanceOutcome? Outcome) : ExecutionsInterruptionDto(Id, Completed, ResponsibleUser);
