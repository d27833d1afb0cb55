using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A manual intervention: whether it was approved (null while nobody has answered) and the notes
/// entered with the answer.
/// </summary>
public record ExecutionsManualInterventionInterruptionDto(
    ExecutionsInterruptionId Id,
    DateTimeOffset? Completed,
    ExecutionsUserDto? ResponsibleUser,
    bool? CanProceed,
    string? Notes) : ExecutionsInterruptionDto(Id, Completed, ResponsibleUser);
