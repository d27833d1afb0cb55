using System.Linq;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks;

public static class QueuedServerTaskQueryExtensionMethods
{
    /// <summary>
    /// Narrows to the queued tasks sharing the concurrency tag that were queued ahead of the given
    /// task: earlier queue time, or the same queue time and a lower id. The task itself is left out.
    /// </summary>
    public static IQueryable<ServerTask> FilterQueuedTasksBy(this IQueryable<ServerTask> query, string concurrencyTag, DateTimeOffset queueTime, string taskId)
    {
        return query
            .Where(t => t.ConcurrencyTag == concurrencyTag)
            .Where(t => t.State == ServerTaskState.Queued)
            .Where(t => t.Id != taskId)
            .Where(t => t.QueueTime < queueTime || (t.QueueTime == queueTime && string.Compare(t.Id, taskId) < 0));
    }
}
