using System.Linq;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Filters
{
    /// <summary>
    /// Keeps the server tasks that have not completed yet: queued, executing or cancelling (the
    /// states ServerTaskState.IsCompleted reports as not completed), written as a query the
    /// database can run.
    /// </summary>
    public class NotCompletedFilter : IServerTaskQueryFilter
    {
        public IQueryable<ServerTask> Apply(IQueryable<ServerTask> query)
            => query.Where(t => t.State == ServerTaskState.Queued
                                || t.State == ServerTaskState.Executing
                                || t.State == ServerTaskState.Cancelling);
    }
}
