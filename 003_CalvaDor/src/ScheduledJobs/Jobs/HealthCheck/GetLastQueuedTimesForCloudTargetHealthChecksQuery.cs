using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    /// <summary>
    /// Holds only the server task document store. No query method is defined in this class.
    /// </summary>
    public class GetLastQueuedTimesForCloudTargetHealthChecksQuery : IGetLastQueuedTimesForCloudTargetHealthChecksQuery
    {
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public GetLastQueuedTimesForCloudTargetHealthChecksQuery(IDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }
    }
}
