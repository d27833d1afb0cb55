/*
 * Reports how many dashboard configurations exist under the "dashboardconfigurations" key. It
 * counts per space or system-wide through an ICountDocuments counter, not a document query, and
 * both methods return the counter's number as the value.
 */
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    using DashboardConfiguration = Octopus.Core.Model.Dashboards.DashboardConfiguration;
    public class DashboardConfigurationsCountCollector : ISpaceTelemetryCollector
    {
        readonly ICountDocuments<DashboardConfiguration, string> dashboardConfigurationsCounter;

        public DashboardConfigurationsCountCollector(ICountDocuments<DashboardConfiguration, string> dashboardConfigurationsCounter)
        {
            this.dashboardConfigurationsCounter = dashboardConfigurationsCounter;
        }

        public string TelemetryKey => "dashboardconfigurations";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // The counter's calls are synchronous, so this await only lets the method keep its
            // Task-returning signature.
            await Task.CompletedTask;
            // SpaceWideCount is filtered by the given space id, while CollectForAllSpaces calls
            // SystemWideCount with no filter.
            return new KeyValuePair<string, object>(TelemetryKey, dashboardConfigurationsCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // Async not supported by document stores yet, so we await to keep the compiler quiet.
            return new KeyValuePair<string, object>(TelemetryKey, dashboardConfigurationsCounter.SystemWideCount());
        }
    }
}
