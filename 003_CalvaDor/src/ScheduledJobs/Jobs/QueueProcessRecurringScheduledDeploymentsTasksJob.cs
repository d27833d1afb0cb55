// The project's recurring-scheduled-deployments job, written from its callers (ServerLogWriter and ScheduledJobs): only the log correlation id they read.
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs
{
    /// <summary>
    /// The scheduled job that queues the recurring scheduled deployments task. Its activity log is
    /// kept under one correlation id, the same one the older schedule used, so the server log and
    /// the scheduled-task log lookup find its entries.
    /// </summary>
    public class QueueProcessRecurringScheduledDeploymentsTasksJob
    {
        public static readonly CorrelationId LogCorrelationId = "ScheduledTasks_ProcessRecurringScheduledDeployments".ToCorrelationId()!;
    }
}
