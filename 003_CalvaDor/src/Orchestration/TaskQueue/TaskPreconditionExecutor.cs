/*
 * Runs a fixed set of task preconditions against a server task and combines their outcomes into
 * one decision: run now, fail or wait. Initialize and Execute visit every precondition in array
 * order, one at a time, while RequiresPreconditionChecks stops at the first one that applies. A
 * precondition that throws is logged and recorded as a failure, so the remaining ones still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Tasks;
using CalvaDor.Orchestration.Logging;
using Serilog;

namespace CalvaDor.Orchestration.TaskQueue
{
    public class TaskPreconditionExecutor : ITaskPreconditionExecutor
    {
        readonly ITaskPrecondition[] taskPreconditions;
        readonly ILogger logger;

        public TaskPreconditionExecutor(
            ITaskPrecondition[] taskPreconditions,
            ILogger logger)
        {
            this.taskPreconditions = taskPreconditions;
            this.logger = logger;
        }

        public async Task Initialize(ServerTask task, CancellationToken cancellationToken)
        {
            foreach (var taskPrecondition in taskPreconditions)
            {
                await taskPrecondition.Initialise(task, cancellationToken);
            }
        }

        /// <summary>
        /// Returns false when there are no preconditions or none of them applies.
        /// </summary>
        public async Task<bool> RequiresPreconditionChecks(ServerTask task, CancellationToken cancellationToken)
        {
            foreach (var taskPrecondition in taskPreconditions)
            {
                if (await taskPrecondition.AppliesTo(task, cancellationToken))
                    return true;
            }

            return false;
        }

        public async Task<RolledUpTaskPreconditionResult> Execute(
            ServerTask task,
            CancellationToken cancellationToken)
        {
            var preconditionResults = new List<TaskPreconditionCheckResult>();
            foreach (var precondition in taskPreconditions)
            {
                TaskPreconditionCheckResult result;
                // Cancellation caused by the caller's token is not caught and ends the whole run.
                // Any other exception, including an OperationCanceledException raised while that
                // token is not cancelled, becomes a failed result carrying the exception message.
                try
                {
                    result = await precondition.Check(task, cancellationToken);
                }
                catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
                {
                    logger.Error(
                        exception,
                        "{PreconditionName} Precondition raised an exception",
                        precondition.PreconditionName);

                    result = TaskPreconditionCheckResult.Fail(exception.Message, precondition.PreconditionName);
                }

                preconditionResults.Add(result);
            }

            return RollUp(preconditionResults);
        }

        /// <summary>
        /// Failures outrank waits: if any result failed, only the failed messages are joined.
        /// Otherwise every result's message, including run-now ones, goes into the wait message. An
        /// empty list counts as all passed and yields RunNow.
        /// </summary>
        public static RolledUpTaskPreconditionResult RollUp(IReadOnlyList<TaskPreconditionCheckResult> results)
        {
            if (AllPassed(results))
            {
                return RolledUpTaskPreconditionResult.RunNow(results);
            }

            var failures = results.Where(r => r.IsFailed).ToList();

            if (failures.Any())
                return RolledUpTaskPreconditionResult.Fail(ConcatenateMessages(failures), results);

            return RolledUpTaskPreconditionResult.Wait(ConcatenateMessages(results), results);
        }

        static bool AllPassed(IEnumerable<TaskPreconditionCheckResult> results)
        {
            return results.All(p => p.ExecutionOutcome == TaskPreconditionExecutionOutcome.RunNow);
        }

        static string ConcatenateMessages(IEnumerable<TaskPreconditionCheckResult> input)
        {
            // Messages are joined with CRLF.
            return string.Join("\r\n", input.Select(p => p.Message).ToList());
        }
    }
}
