/*
 * Rolls a set of task precondition check results into one decision: run now when every check says
 * run now, fail when any check has failed, and otherwise wait.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.Orchestration.TaskQueue
{
    class TaskPreconditionEvaluator : ITaskPreconditionEvaluator
    {
        public RolledUpTaskPreconditionResult Evaluate(IEnumerable<TaskPreconditionCheckResult> results)
        {
            // An empty set counts as all passed, so it runs now with an empty list.
            if (AllPassed(results))
                return RolledUpTaskPreconditionResult.RunNow(results.ToList());

            var failures = results.Where(r => r.IsFailed).ToList();

            if (failures.Any())
                return RolledUpTaskPreconditionResult.Fail(ConcatenateMessages(failures), results.ToList());

            // Reached when nothing failed but some check did not say run now; the wait message
            // joins every result's message, including those that passed, one per line.
            return RolledUpTaskPreconditionResult.Wait(ConcatenateMessages(results), results.ToList());
        }

        bool AllPassed(IEnumerable<TaskPreconditionCheckResult> results)
            => results.All(p => p.ExecutionOutcome == TaskPreconditionExecutionOutcome.RunNow);

        string ConcatenateMessages(IEnumerable<TaskPreconditionCheckResult> input) =>
            string.Join("\r\n", input.Select(p => p.Message).ToList());
    }
}
