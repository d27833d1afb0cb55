/*
 * Counts dashboard configurations that filter by at least one project tag and returns the number
 * with a fixed telemetry key. The injected store is scoped per call, to one space or to all space
 * partitions, and both paths await one static helper that lists every configuration in scope and
 * counts those with a non-empty project tag list.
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
    /// Collects data about the number of dashboard configurations filtered by project tag.
    /// </summary>
    public class DashboardConfigurationsWithProjectTagFilterCountCollector : ISpaceTelemetryCollector
    {
        /// <summary>
        /// Unscoped store injected once; scoping happens inside each collect method.
        /// </summary>
        readonly IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore;

        public DashboardConfigurationsWithProjectTagFilterCountCollector(IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore)
        {
            this.dashboardConfigurationStore = dashboardConfigurationStore;
        }

        /// <summary>
        /// Fixed key that pairs with the count in both collect results.
        /// </summary>
        public string TelemetryKey => "dashboardconfigurationswithprojecttagfilter";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var count = await GetCountWithProjectTagFilter(dashboardConfigurationStore.ForSpace(spaceId), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var count = await GetCountWithProjectTagFilter(dashboardConfigurationStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, count);
        }

        static async Task<int> GetCountWithProjectTagFilter(IReadOnlyDocumentStore<DashboardConfiguration, string> scopedDocumentStore, CancellationToken cancellationToken)
        {
            // Loads the whole scope into memory; cost grows with the number of dashboard
            // configurations, not with the number that match.
            var dashboardConfigurations = await scopedDocumentStore.Query().ToListAsync(cancellationToken);

            // Example: configurations with 1, 0 and 5 project tags give a count of 2; an empty
            // scope gives 0.
            return dashboardConfigurations.Count(dc => dc.IncludedProjectTags.Any());
        }
    }
}
