/*
 * Pairs an execution outcome with the computed dependency, which is null when none applies.
 */
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    public record ExecutionsDependencyRequiredByActionResult(ExecutionOutcome ExecutionOutcome, ExecutionsDependencyRequiredByAction? ExecutionsDependencyRequiredByAction = null);
}
