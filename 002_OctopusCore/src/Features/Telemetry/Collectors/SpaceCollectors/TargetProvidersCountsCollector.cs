/*
 * Gathers per-target-type usage metrics by letting every registered type provider inspect the
 * deployment targets of one space or of all space partitions. GetTargetProviderCounts loads the
 * targets once and splits them by IsDisabled. It then asks each provider three times: over all
 * targets, over enabled ones and over disabled ones. The results are merged into one dictionary
 * and returned ordered by key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TargetProvidersCountsCollector : ISpaceTelemetryCollectionCollector
    {
        readonly IDeploymentTargetTypeRegistry targetTypeRegistry;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public TargetProvidersCountsCollector(IDeploymentTargetTypeRegistry targetTypeRegistry,
                                              IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore
            )
        {
            this.targetTypeRegistry = targetTypeRegistry;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public string TelemetryKey => "TargetProvidersCounts";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            return await GetTargetProviderCounts(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken);
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            return await GetTargetProviderCounts(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);
        }

        async Task<Dictionary<string, object>> GetTargetProviderCounts(IReadOnlyDocumentStore<DeploymentTarget, string> scopedStore, CancellationToken cancellationToken)
        {
            // The whole list is loaded into memory because each context handed to the providers is
            // built over an in-memory list rather than a query.
            var deploymentTargets = await scopedStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            var enabledTargets = deploymentTargets.Where(d => !d.IsDisabled).ToList();
            var disabledTargets = deploymentTargets.Where(d => d.IsDisabled).ToList();

            var metricsByKey = new Dictionary<string, object>();
            
            var typeProviders = targetTypeRegistry.GetAllTypeProviders();
            foreach (var typeProvider in typeProviders)
            {
                // Each provider returns the same keys for each subset, so suffixes keep them
                // apart: a provider reporting key k gives k for all targets, k.active for enabled
                // targets and k.disabled for disabled targets.
                foreach (var (key, value) in typeProvider.GetFeatureUsage(new TargetMetricContext(deploymentTargets)))
                {
                    // TryAdd keeps the first value when two providers report the same key; later
                    // values are dropped without error.
                    metricsByKey.TryAdd(key, value);
                }
            
                foreach (var (key, value) in typeProvider.GetFeatureUsage(new TargetMetricContext(enabledTargets)))
                {
                    metricsByKey.TryAdd(key + ".active", value);
                }
            
                foreach (var (key, value) in typeProvider.GetFeatureUsage(new TargetMetricContext(disabledTargets)))
                {
                    metricsByKey.TryAdd(key + ".disabled", value);
                }
            }

            // Entries are inserted in key order using the default string comparer.
            return metricsByKey.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        class TargetMetricContext : IEndpointMetricContext
        {
            readonly IReadOnlyList<DeploymentTarget> deploymentTargets;

            public TargetMetricContext(IReadOnlyList<DeploymentTarget> deploymentTargets)
            {
                this.deploymentTargets = deploymentTargets;
            }
            
            /// <summary>
            /// Yields lazily and re-scans the list on each enumeration. A target whose Endpoint is
            /// not a T, or is null, is skipped, and endpoints of a subclass of T are included.
            /// </summary>
            public IEnumerable<T> GetEndpoints<T>() where T : Endpoint
            {
                foreach (var deploymentTarget in deploymentTargets)
                {
                    if (deploymentTarget.Endpoint is T endpoint)
                        yield return endpoint;
                }
            }
        }
    }
}
