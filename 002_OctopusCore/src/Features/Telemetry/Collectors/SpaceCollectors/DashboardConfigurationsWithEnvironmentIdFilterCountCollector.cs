/*
 * Counts the dashboard configurations that list at least one included environment, and reports the
 * count under the "dashboardconfigurationswithenvironmentidfilter" key. CollectForSpace scopes the
 * configuration store to one space and CollectForAllSpaces scopes it to every space partition.
 * Both then call a shared helper that loads the scoped configurations and applies the environment
 * test in memory.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    // The namespace Octopus.Core.Features.DashboardConfiguration would win the plain name here.
    using DashboardConfiguration = Octopus.Core.Model.Dashboards.DashboardConfiguration;

    public class DashboardConfigurationsWithEnvironmentIdFilterCountCollector : ISpaceTelemetryCollector
    {
        readonly IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore;

        public DashboardConfigurationsWithEnvironmentIdFilterCountCollector(IReadOnlyDocumentStore<DashboardConfiguration, string> dashboardConfigurationStore)
        {
            this.dashboardConfigurationStore = dashboardConfigurationStore;
        }

        public string TelemetryKey => "dashboardconfigurationswithenvironmentidfilter";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var telemetryKey = TelemetryKey;
            var value = await GetCountWithEnvironmentIdFilter(dashboardConfigurationStore.ForSpace(spaceId), cancellationToken);
            return new KeyValuePair<string, object>(telemetryKey, value);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var telemetryKey = TelemetryKey;
            var value = await GetCountWithEnvironmentIdFilter(dashboardConfigurationStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(telemetryKey, value);
        }

        /// <summary>
        /// Configurations whose IncludedEnvironmentIds are empty are left out. For example, three
        /// configurations with lists [], [Env-1] and [Env-1, Env-2] give a count of 2, and an empty
        /// store gives 0.
        /// </summary>
        static async Task<int> GetCountWithEnvironmentIdFilter(IReadOnlyDocumentStore<DashboardConfiguration, string> scopedDocumentStore, CancellationToken cancellationToken)
        {
            // Every configuration in scope is materialised first, so memory and time grow with the
            // total number of dashboard configurations, not with the number that match.
            var result = await scopedDocumentStore.Query().ToListAsync(cancellationToken);
            return result.Count(dc => dc.IncludedEnvironmentIds.Any());
        }
    }
}
