/*
 * Maps a finished pull request completion interruption to an outcome: it fails unless every pull
 * request completed, completes when every one was merged, and fails otherwise.
 */
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public static class WaitForArgoCDPullRequestsMergedActionHandlerResumptionCompleter
    {
        public static ExecutionOutcome Complete(ITaskLog taskLog,
            ActionCommand actionCommand,
            BaseTagTesterFactory tagTesterFactory,
            ExecutionsPullRequestCompletionInterruption interruption)
        {
            // Completion is checked before merging. For example, with three pull requests where
            // two were merged and one was closed unmerged, all are completed but not all are
            // merged, so the result is the "Not all pull requests were successfully merged."
            // failure.
            if (!interruption.AllPullRequestsCompleted)
            {
                return ExecutionOutcome.Failed(
                    KnownExecutionError.CreateGeneralError(
                        $"Interruption '{interruption.Id}' is submitted, but not all pull requests were completed"));
            }

            return interruption.AllPullRequestsMerged
                ? ExecutionOutcome.Complete()
                : ExecutionOutcome.Failed(
                    KnownExecutionError.CreateGeneralError("Not all pull requests were successfully merged."));
        }
    }
}
