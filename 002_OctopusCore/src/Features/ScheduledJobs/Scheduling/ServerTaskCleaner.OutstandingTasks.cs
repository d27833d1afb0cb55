// The rest of ServerTaskCleaner: the check that PerformCleanupAndCheckCompletion calls, written from that call.
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public partial class ServerTaskCleaner
    {
        /// <summary>
        /// True while any task named taskName is still queued or executing.
        /// </summary>
        static bool HasOutstandingTasks(IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore, string taskName)
        {
            var runningStates = ServerTask.RunningStates;
            return serverTaskDocumentStore.Query()
                .Where(t => t.Name == taskName)
                .Any(t => runningStates.Contains(t.State));
        }
    }
}
