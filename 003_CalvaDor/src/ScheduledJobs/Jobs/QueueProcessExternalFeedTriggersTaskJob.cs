// The project's external-feed-triggers job, written from its caller (SystemTaskLogsRetriever in ScheduledJobs): only the log correlation id it reads.
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs
{
    /// <summary>
    /// The scheduled job that queues the process-external-feed-triggers task. Its activity log is
    /// kept under one correlation id, named like those of the other scheduled tasks, so the
    /// scheduled-task log lookup finds its entries.
    /// </summary>
    public class QueueProcessExternalFeedTriggersTaskJob
    {
        public static readonly CorrelationId LogCorrelationId = "ScheduledTasks_ProcessExternalFeedTriggers".ToCorrelationId()!;
    }
}
