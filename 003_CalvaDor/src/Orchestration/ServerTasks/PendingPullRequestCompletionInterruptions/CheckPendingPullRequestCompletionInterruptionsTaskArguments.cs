/*
 * Carries the array of interruption ids passed as a task's arguments.
 */
namespace CalvaDor.Orchestration.ServerTasks.PendingPullRequestCompletionInterruptions;

public record CheckPendingPullRequestCompletionInterruptionsTaskArguments(string[] InterruptionIds);
