/*
 * Reports how many project export and import completions have been recorded as events, either
 * within one space or across all space partitions. Both entry points scope the event store and
 * pass it to one helper. The helper counts the events in each completion category and packs the
 * two counts into a small result object published under a single telemetry key. The work is
 * synchronous; the awaited completed task only satisfies the asynchronous signature.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events;
using Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class BentoUsageCountCollector : ISpaceTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<Event, string> eventDocumentStore;

        public BentoUsageCountCollector(IReadOnlyDocumentStore<Event, string> eventDocumentStore)
        {
            this.eventDocumentStore = eventDocumentStore;
        }

        public string TelemetryKey => "bentousage";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            return new KeyValuePair<string, object>(TelemetryKey, GetBentoUsage(eventDocumentStore.ForSpace(spaceId)));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            return new KeyValuePair<string, object>(TelemetryKey, GetBentoUsage(eventDocumentStore.ForAllSpacePartitions()));
        }

        private BentoUsage GetBentoUsage(IReadOnlyDocumentStore<Event, string> scopedDocumentStore)
        {
            // Each category is counted by its own call against the same scoped store, so the
            // export and import counts are taken independently.
            var numberOfProjectsExported = scopedDocumentStore.ByCategory(EventCategory.ProjectExportCompleted).Count();
            var numberOfProjectsImported = scopedDocumentStore.ByCategory(EventCategory.ProjectImportCompleted).Count();

            return new BentoUsage
            {
                ProjectsExported = numberOfProjectsExported,
                ProjectsImported = numberOfProjectsImported
            };
        }
    }

    /// <summary>
    /// Result value for the collector; the helper sets both counts, so neither is left null when it
    /// is built there.
    /// </summary>
    public class BentoUsage
    {
        public int? ProjectsImported { get; set; }
        public int? ProjectsExported { get; set; }
    }
}
