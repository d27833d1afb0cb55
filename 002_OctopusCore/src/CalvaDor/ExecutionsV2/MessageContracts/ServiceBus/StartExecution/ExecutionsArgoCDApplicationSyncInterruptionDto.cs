using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// Waiting for Argo CD applications to sync: the outcome and message once the wait has ended. No
/// user takes this kind of interruption.
/// </summary>
public record ExecutionsArgoCDApplicationSyncInterruptionDto(
    ExecutionsInterruptionId Id,
    DateTimeOffset? Completed,
    ExecutionVerifyArgoCDApplicationHealthyOutcome? Outcome,
    string? Message) : ExecutionsInterruptionDto(Id, Completed, null);
