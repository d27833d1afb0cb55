/*
 * Counts releases that appear in deployment history and reports the count under the key
 * "releases". Despite that key, releases that were never deployed have no history record and are
 * not counted. Both entry points share one grouping query over the deployment history store,
 * scoped either to one space or to all space partitions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ReleasesThatHaveBeenDeployedCountCollector : ISpaceTelemetryCollector
    {
        readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryDocumentStore;

        public ReleasesThatHaveBeenDeployedCountCollector(IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryDocumentStore)
        {
            this.deploymentHistoryDocumentStore = deploymentHistoryDocumentStore;
        }

        public string TelemetryKey => "releases";

		public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
		{
			var telemetryKey = TelemetryKey;

			// Scoping the deployment history store to the space limits the count to releases
			// deployed within it.
			var result = await GetReleasesCount(deploymentHistoryDocumentStore.ForSpace(spaceId), cancellationToken);

			return new KeyValuePair<string, object>(telemetryKey, result);
		}

		public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
		{
			var telemetryKey = TelemetryKey;
			var result = await GetReleasesCount(deploymentHistoryDocumentStore.ForAllSpacePartitions(), cancellationToken);
			return new KeyValuePair<string, object>(telemetryKey, result);
		}

		/// <summary>
		/// Groups history records by ReleaseId and counts the groups, so each release counts once
		/// however many deployments it had. For example, three records for R1 and one for R2 give
		/// 2.
		/// </summary>
		private static async Task<int> GetReleasesCount(IDocumentStore<DeploymentHistory, DeploymentId> scopedStore,
            CancellationToken cancellationToken)
        {
            return await scopedStore
	              .Query()
	              .GroupBy(x => x.ReleaseId)
	              .CountAsync(cancellationToken);
        }
    }
}
