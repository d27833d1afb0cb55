namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A pull request that an interruption waits on, with the repository it was opened in.
/// </summary>
public record InterruptionPullRequestDto(Uri RepositoryUri, Uri PullRequestUri, string PullRequestTitle, long PullRequestNumber);
