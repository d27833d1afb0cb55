namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// What happened to a deployment. Callers name some points two ways (Canceled and Cancelled,
/// Succeeded and DeploymentSucceeded, ...): the second names are aliases with the same value, so an
/// event raised under one name matches a check made under the other.
/// </summary>
public enum DeploymentEventType
{
    ServerTaskQueued,
    ServerTaskResumed,
    Started,
    Resumed,
    Succeeded,
    Failed,
    Canceled,
    TimedOut,
    Redeployed,
    Updated,
    WaitingForManualIntervention,
    ManualInterventionInterruptionRaised,
    GuidedFailureInterruptionRaised,
    PullRequestCompletionInterruptionRaised,
    ArgoCDApplicationSyncInterruptionRaised,
    InterruptionAssignedToChild,

    Cancelled = Canceled,
    DeploymentStarted = Started,
    DeploymentSucceeded = Succeeded,
    DeploymentCompleted = Succeeded,
    DeploySucceeded = Succeeded,
    DeploymentFailed = Failed,
    DeployFailed = Failed,
    DeploymentManualInterventionInterruptionRaised = ManualInterventionInterruptionRaised,
    DeploymentPullRequestCompletionInterruptionRaised = PullRequestCompletionInterruptionRaised
}
