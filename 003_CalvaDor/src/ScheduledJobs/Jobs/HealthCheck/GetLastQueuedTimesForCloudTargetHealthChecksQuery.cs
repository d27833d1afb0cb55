/*
 * Finds, for each space, when its most recent cloud-target health check task was queued. Tasks
 * named Health that have a space are loaded from every space partition. The serialized arguments
 * of each task are then read in memory, and only checks that apply to cloud targets in the space
 * are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck
{
    public class GetLastQueuedTimesForCloudTargetHealthChecksQuery : IGetLastQueuedTimesForCloudTargetHealthChecksQuery
    {
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public GetLastQueuedTimesForCloudTargetHealthChecksQuery(IDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        /// <summary>
        /// The queue time of the newest cloud-target health check in each space; a space that never
        /// had one is absent.
        /// </summary>
        public IDictionary<SpaceId, DateTimeOffset> Execute()
        {
            var serializer = new ServerTaskArgumentsJsonSerializer();
            // Only the name and space filters come before ToList; the rest runs in memory because
            // it needs deserialized arguments. The null-conditional comparison drops tasks whose
            // arguments come back null. Two matching tasks in one space, queued at 09:00 and
            // 11:00, map that space to 11:00.
            return serverTaskDocumentStore.ForAllSpacePartitions()
                .Query()
                .Where(t => t.Name == "Health" && t.SpaceId != null)
                .ToList()
                .Where(t => t.GetArguments<HealthCheckTaskArguments>(serializer)?.HealthCheckApplicability == HealthCheckApplicability.CloudTargetsInSpace)
                .GroupBy(t => t.SpaceId)
                .ToDictionary(g => g.Key, g => g.Max(t => t.QueueTime));
        }
    }
}
