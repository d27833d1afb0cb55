/*
 * Records whether the pull requests behind an interruption have been completed and whether they
 * have been merged, along with the base id and completion time. No responsible user is passed to
 * the base.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.ServerTasks;

public class ExecutionsPullRequestCompletionInterruption : ExecutionsBaseInterruption
{
    /// <summary>
    /// Completion and merging are tracked apart, so all completed with not all merged is a distinct
    /// state.
    /// </summary>
    public bool AllPullRequestsCompleted { get; private set; }
    public bool AllPullRequestsMerged { get; private set; }

    public ExecutionsPullRequestCompletionInterruption(
        ExecutionsInterruptionId id,
        DateTimeOffset? completed,
        bool allPullRequestsCompleted,
        bool allPullRequestsMerged)
        : base(id, completed)
    {
        this.AllPullRequestsCompleted = allPullRequestsCompleted;
        this.AllPullRequestsMerged = allPullRequestsMerged;
    }
    
    /// <summary>
    /// Declares the base type as its return type, so callers must cast to read the pull request
    /// flags.
    /// </summary>
    public static ExecutionsBaseInterruption Create(
        ExecutionsInterruptionId executionsInterruptionId,
        DateTimeOffset? completed,
        bool allPullRequestsCompleted,
        bool allPullRequestsMerged)
    {
        return new ExecutionsPullRequestCompletionInterruption(
            executionsInterruptionId,
            completed,
            allPullRequestsCompleted,
            allPullRequestsMerged);
    }
}
