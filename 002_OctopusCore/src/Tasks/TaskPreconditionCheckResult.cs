/*
 * Immutable outcome of a task precondition check. Because the constructor is protected, instances
 * come only from the RunNow, Wait and Fail factories or from a subclass.
 */
namespace Octopus.Core.Tasks
{
    public class TaskPreconditionCheckResult
    {
        protected TaskPreconditionCheckResult(TaskPreconditionExecutionOutcome executionOutcome, string message, string preconditionName)
        {
            Message = message;
            ExecutionOutcome = executionOutcome;
            PreconditionName = preconditionName;
        }

        public string PreconditionName { get; }
        public string Message { get; }
        /// <summary>
        /// Only Fail counts as failed. Wait is not a failure, so callers must read ExecutionOutcome
        /// to tell waiting apart from running.
        /// </summary>
        public bool IsFailed => ExecutionOutcome == TaskPreconditionExecutionOutcome.Fail;
        public TaskPreconditionExecutionOutcome ExecutionOutcome { get; }
        
        public static TaskPreconditionCheckResult RunNow(string preconditionName)
        {
            // RunNow carries an empty message, so ToString yields "RunNow: ".
            return new TaskPreconditionCheckResult(TaskPreconditionExecutionOutcome.RunNow, string.Empty, preconditionName);
        }

        public static TaskPreconditionCheckResult Wait(string reason, string preconditionName)
        {
            return new TaskPreconditionCheckResult(TaskPreconditionExecutionOutcome.Wait, reason, preconditionName);
        }

        public static TaskPreconditionCheckResult Fail(string reason, string preconditionName)
        {
            return new TaskPreconditionCheckResult(TaskPreconditionExecutionOutcome.Fail, reason, preconditionName);
        }

        public override string ToString()
        {
            // For example, Wait with the reason "busy" prints "Wait: busy".
            return $"{ExecutionOutcome}: {Message}";
        }
    }
}
