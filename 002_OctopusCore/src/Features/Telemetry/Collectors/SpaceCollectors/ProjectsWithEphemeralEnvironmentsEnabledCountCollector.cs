/*
 * Counts projects that have at least one channel of type EphemeralEnvironment and reports the
 * count under "projectswithephemeralenvironmentsenabled". The query runs over channels rather than
 * projects, then de-duplicates by project id, so a project counts once however many such channels
 * it has. The two entry points differ only in scoping the channel store to one space or to all
 * spaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ProjectsWithEphemeralEnvironmentsEnabledCountCollector : ISpaceTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<Channel, string> channelsDocumentStore;

        public ProjectsWithEphemeralEnvironmentsEnabledCountCollector(IReadOnlyDocumentStore<Channel, string> channelsDocumentStore)
        {
            this.channelsDocumentStore = channelsDocumentStore;
        }

        public string TelemetryKey => "projectswithephemeralenvironmentsenabled";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
		{
			var telemetryKey = TelemetryKey;
			// The channel store is scoped to the space before the query runs, so only that space's
			// channels are considered.
			var result = await GetProjectsWithEphemeralEnvironmentsEnabledCount(channelsDocumentStore.ForSpace(spaceId), cancellationToken);
			return new KeyValuePair<string, object>(telemetryKey, result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var telemetryKey = TelemetryKey;
            var result = await GetProjectsWithEphemeralEnvironmentsEnabledCount(channelsDocumentStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(telemetryKey, result);
        }

        /// <summary>
        /// Projects to ProjectId and applies Distinct before counting. For example, ephemeral
        /// channels A and B in project P1 and C in project P2 count as 2, not 3.
        /// </summary>
        static async Task<int> GetProjectsWithEphemeralEnvironmentsEnabledCount(IReadOnlyDocumentStore<Channel, string> scopedDocumentStore,
            CancellationToken cancellationToken)
        {
            return await scopedDocumentStore
                         .Query()
                         .Where(c => c.Type == ChannelType.EphemeralEnvironment)
                         .Select(c=>c.ProjectId)
                         .Distinct()
                         .CountAsync(cancellationToken);
        }
    }
}
