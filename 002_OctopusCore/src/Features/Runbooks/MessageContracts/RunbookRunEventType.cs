/*
 * Lists the kinds of runbook run event: started, resumed, succeeded, failed, and four kinds of
 * interruption being raised.
 */
namespace Octopus.Core.Features.Runbooks.MessageContracts;

public enum RunbookRunEventType
{
    RunbookRunStarted,
    RunbookRunResumed,
    RunbookRunSucceeded,
    RunbookRunFailed,
    /// <summary>
    /// From here on, the values differ only in the kind of interruption that was raised.
    /// </summary>
    RunbookRunManualInterventionInterruptionRaised,
    RunbookRunGuidedFailureInterruptionRaised,
    RunbookRunPullRequestCompletionInterruptionRaised,
    RunbookRunArgoCDApplicationSyncInterruptionRaised
}
