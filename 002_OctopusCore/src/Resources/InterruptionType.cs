namespace Octopus.Core.Resources;

/// <summary>
/// The kind of interruption raised on a server task.
/// </summary>
public enum InterruptionType
{
    ManualIntervention,
    GuidedFailure,
    Guidance,
    ArgoCDApplicationSync,
    PullRequestCompletion,
    ManualValidationGatedPullRequest,
    // Kept off the task's interruption list by InterruptionDtoRepository.
    UserPreferences
}
