/*
 * Counts dashboard configurations restricted to at least one project group and returns that number
 * paired with a fixed telemetry key. Both collect methods scope the injected store, to one space
 * or to every space partition, then share a static helper that reads all configurations in that
 * scope and counts matches in memory.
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
    using DashboardConfiguration = Octopus.Core.Model.Dashboards.DashboardConfiguration;
    /// <summary>
    /// Collects data about the number of dashboard configurations filtered by project group.
    /// </summary>
    public class DashboardConfigurationsWithProjectGroupFilterCountCollector : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Unscoped store; the space boundary is applied per call, not at construction.
        /// </summary>
        readonly IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore;

        public DashboardConfigurationsWithProjectGroupFilterCountCollector(IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore)
        {
            this.dashboardConfigurationStore = dashboardConfigurationStore;
        }

        public string TelemetryKey => "dashboardconfigurationswithprojectgroupfilter";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var count = await GetCountWithProjectGroupFilter(dashboardConfigurationStore.ForSpace(spaceId), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var count = await GetCountWithProjectGroupFilter(dashboardConfigurationStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        static async Task<int> GetCountWithProjectGroupFilter(IReadOnlyDocumentStore<DashboardConfiguration, string> scopedDocumentStore, CancellationToken cancellationToken)
        {
            // The full scoped list is loaded before filtering, so cancellation can interrupt the
            // load but not the in-memory count.
            var dashboardConfigurations = await scopedDocumentStore.Query().ToListAsync(cancellationToken);

            // Counts configurations, not group ids: one configuration with three groups adds 1,
            // and one with none adds 0.
            return dashboardConfigurations.Count(dc => dc.IncludedProjectGroupIds.Any());
        }
    }
}
