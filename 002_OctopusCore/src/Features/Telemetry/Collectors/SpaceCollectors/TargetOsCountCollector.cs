/*
 * Reports how many deployment targets share each OperatingSystem value, for one space or across
 * all space partitions, as a single telemetry entry under "targetos". Both entry points narrow the
 * store and hand it to GetTargetOsCount, which groups and counts in one query. The resulting list
 * is serialized to JSON and passed through UrlEncoder.Encode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    /// <summary>
    /// One group of the result: an operating system value and how many targets carry it. Os is
    /// nullable, so targets without a value can form their own group.
    /// </summary>
    public class OsVersionCount
    {
        public string? Os { get; set; }

        public int Count { get; set; }
    }

    public class TargetOsCountCollector : ISpaceTelemetryCollector
    {
        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public TargetOsCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public string TelemetryKey => "targetos";
        
        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var targetOsCount = await GetTargetOsCount(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken);

	        // An empty list yields an empty string rather than encoded JSON, so the key is still
	        // present when no targets exist.
	        return targetOsCount.Any() ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(targetOsCount))) : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
        }
		
		public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var targetOsCount = await GetTargetOsCount(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);

	        return targetOsCount.Any() ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(targetOsCount))) : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
        }

        async Task<List<OsVersionCount>> GetTargetOsCount(IDocumentStore<DeploymentTarget, string> scopedDocumentStore, CancellationToken cancellationToken)
        {
            // For example, three targets with Linux and one with Windows give two entries, with
            // Count 3 and Count 1.
            return await scopedDocumentStore.Query().GroupBy(t => t.OperatingSystem).Select(group => new OsVersionCount { Count = group.Count(), Os = group.Key }).ToListAsync(cancellationToken);
        }
    }
}
