/*
 * Reports a release-based count under the key deploymentchangestemplates, either for one space or
 * across every space partition. Both collect methods scope the injected release store and await
 * GetDeploymentChangesTemplateCount with that scoped store and the cancellation token, pairing its
 * result with TelemetryKey.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public partial class DeploymentChangesTemplateUsageCountCollector : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Unscoped release store; each call applies ForSpace or ForAllSpacePartitions before the
        /// count helper sees it.
        /// </summary>
        readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;

        public DeploymentChangesTemplateUsageCountCollector(IDocumentStore<Release, ReleaseId> releaseDocumentStore)
        {
            this.releaseDocumentStore = releaseDocumentStore;
        }

        public string TelemetryKey => "deploymentchangestemplates";
        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var count = await GetDeploymentChangesTemplateCount(releaseDocumentStore.ForSpace(spaceId), cancellationToken);
            return new KeyValuePair<string, object>( TelemetryKey, count );
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            // Same helper as the per-space path; only the scope handed to it differs.
            var count = await GetDeploymentChangesTemplateCount(releaseDocumentStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>( TelemetryKey, count );
        }
    }

}
