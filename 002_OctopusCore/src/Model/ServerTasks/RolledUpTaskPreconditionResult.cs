/*
 * Combines a task's individual precondition check results into one outcome (run now, wait or fail)
 * with a message. The static factories fix the outcome: RunNow always passes an empty message,
 * while Wait and Fail take the caller's reason.
 */
using Octopus.Core.Tasks;

namespace Octopus.Core.Model.ServerTasks;

public class RolledUpTaskPreconditionResult
{
    public RolledUpTaskPreconditionResult(
        TaskPreconditionExecutionOutcome executionOutcome,
        string message,
        IReadOnlyList<TaskPreconditionCheckResult> results)
    {
        Message = message; 
        ExecutionOutcome = executionOutcome;
        Results = results;
    }

    public string Message { get; }
    /// <summary>
    /// True only for the Fail outcome, so a Wait result is not reported as failed.
    /// </summary>
    public bool IsFailed => ExecutionOutcome == TaskPreconditionExecutionOutcome.Fail;
    public TaskPreconditionExecutionOutcome ExecutionOutcome { get; }
    public IReadOnlyList<TaskPreconditionCheckResult> Results { get; }

    public static RolledUpTaskPreconditionResult RunNow(IReadOnlyList<TaskPreconditionCheckResult> results) =>
        new(TaskPreconditionExecutionOutcome.RunNow, string.Empty, results);

    public static RolledUpTaskPreconditionResult Wait(string reason, IReadOnlyList<TaskPreconditionCheckResult> results) =>
        new(TaskPreconditionExecutionOutcome.Wait, reason, results);

    public static RolledUpTaskPreconditionResult Fail(string reason, IReadOnlyList<TaskPreconditionCheckResult> results) =>
        new(TaskPreconditionExecutionOutcome.Fail, reason, results);

    /// <summary>
    /// Joins each check result's own ToString with "; ". Results "A" and "B" give "A; B", and an
    /// empty list gives an empty string. Message and ExecutionOutcome are not included.
    /// </summary>
    public override string ToString() => string.Join("; ",Results.Select(r => r.ToString()));
}
