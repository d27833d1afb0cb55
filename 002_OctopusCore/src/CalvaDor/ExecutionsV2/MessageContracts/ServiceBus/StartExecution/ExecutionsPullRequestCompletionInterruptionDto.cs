using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// Waiting for pull requests: whether all of them were completed, and whether all were merged.
/// </summary>
public record ExecutionsPullRequestCompletionInterruptionDto(
    ExecutionsInterruptionId Id,
    DateTimeOffset? Completed,
    bool AllPullRequestsCompleted,
    bool AllPullRequestsMerged) : ExecutionsInterruptionDto(Id, Completed, null);
