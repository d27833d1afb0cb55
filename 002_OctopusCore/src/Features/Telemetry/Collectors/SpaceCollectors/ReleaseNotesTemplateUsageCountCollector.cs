/*
 * Counts releases that reference a release notes template and reports the count under
 * "releasenotetemplates". Both entry points call one shared query, and only the scope of the
 * release store differs: one space or all space partitions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ReleaseNotesTemplateUsageCountCollector : ISpaceTelemetryCollector
    {
        private readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;

        public ReleaseNotesTemplateUsageCountCollector(IDocumentStore<Release, ReleaseId> releaseDocumentStore)
        {
            this.releaseDocumentStore = releaseDocumentStore;
        }

        public string TelemetryKey => "releasenotetemplates";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var telemetryKey = TelemetryKey;
			// ForSpace limits the release store to the given space before counting.
			var result = await GetReleaseNotesTemplateUsageCount(releaseDocumentStore.ForSpace(spaceId), cancellationToken);
			return new KeyValuePair<string, object>(telemetryKey, result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var telemetryKey = TelemetryKey;
            // ForAllSpacePartitions lets the same query count releases from every space.
            var result = await GetReleaseNotesTemplateUsageCount(releaseDocumentStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(telemetryKey, result);
        }

        /// <summary>
        /// A release counts when its ReleaseNotesTemplateId differs from the default value of the
        /// id's type. Releases holding that default are excluded.
        /// </summary>
        static async Task<int> GetReleaseNotesTemplateUsageCount(IDocumentStore<Release, ReleaseId> scopedStore,
            CancellationToken cancellationToken)
        {
            return await scopedStore
                         .Query()
                         .Where(r => r.ReleaseNotesTemplateId != default)
                         .CountAsync(cancellationToken);
        }
    }
}
