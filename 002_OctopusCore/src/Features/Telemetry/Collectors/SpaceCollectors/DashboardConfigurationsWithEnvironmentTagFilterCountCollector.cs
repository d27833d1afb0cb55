/*
 * Counts dashboard configurations that filter on at least one environment tag and reports the
 * number under a fixed telemetry key. CollectForSpace and CollectForAllSpaces each narrow the
 * injected store, with ForSpace or ForAllSpacePartitions, and hand the scoped store to one shared
 * static helper, so the two results differ only in which documents the query sees. The helper
 * loads every configuration in scope into memory and applies the filter there.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    // The namespace Octopus.Core.Features.DashboardConfiguration would win the plain name here.
    using DashboardConfiguration = Octopus.Core.Model.Dashboards.DashboardConfiguration;

    /// <summary>
    /// Collects data about the number of dashboard configurations filtered by environment tag.
    /// </summary>
    public class DashboardConfigurationsWithEnvironmentTagFilterCountCollector : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Held unscoped; each collect call applies its own space scope before querying.
        /// </summary>
        readonly IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore;

        public DashboardConfigurationsWithEnvironmentTagFilterCountCollector(IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore)
        {
            this.dashboardConfigurationStore = dashboardConfigurationStore;
        }

        public string TelemetryKey => "dashboardconfigurationswithenvironmenttagfilter";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var count = await GetCountWithEnvironmentTagFilter(dashboardConfigurationStore.ForSpace(spaceId), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var count = await GetCountWithEnvironmentTagFilter(dashboardConfigurationStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        static async Task<int> GetCountWithEnvironmentTagFilter(IReadOnlyDocumentStore<DashboardConfiguration, string> scopedDocumentStore, CancellationToken cancellationToken)
        {
            // Materialises the whole scoped set before counting, so memory grows with the number
            // of configurations; the token only reaches this load.
            var dashboardConfigurations = await scopedDocumentStore.Query().ToListAsync(cancellationToken);

            // A configuration counts once however many tags it lists: tag lists of sizes 2, 0 and
            // 1 give 2, and an empty store gives 0.
            return dashboardConfigurations.Count(dc => dc.IncludedEnvironmentTags.Any());
        }
    }
}
