/*
 * Reports one telemetry value under the key containertargets: the count from
 * GetTargetsInContainerCount for the deployment-target store narrowed to one space or to all space
 * partitions. Unlike the dictionary-returning collectors, it implements ISpaceTelemetryCollector
 * and returns a single key-value pair.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public partial class TargetsInContainerCountCollector : ISpaceTelemetryCollector
    {
        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public TargetsInContainerCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public string TelemetryKey => "containertargets";

        /// <summary>
        /// The count is awaited before the pair is built, so the pair holds the finished number
        /// rather than a pending task.
        /// </summary>
        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
            => new KeyValuePair<string, object>(TelemetryKey, await GetTargetsInContainerCount(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken));

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
            => new KeyValuePair<string, object>(TelemetryKey,
                await GetTargetsInContainerCount(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken));
    }
}
