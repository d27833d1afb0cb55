/*
 * Reports which tasks this node may fairly run, paired with a FairnessAnswer, and gives the poll
 * wait and error backoff durations.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.TaskQueue;

public interface ITaskQueueLimiter
{
    Task<(FairnessAnswer, IReadOnlyList<string>)> GetTasksThisNodeCanFairlyExecute(CancellationToken cancellationToken);

    TimeSpan NextPollWaitTimeSpan();
    TimeSpan ErrorBackOffTimeSpan();
}
