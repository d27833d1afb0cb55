/*
 * Produces three tenant counts per call, either for one space or system-wide: all tenants, those
 * not disabled, and those disabled. Each count is a separate call on the injected counter with an
 * optional predicate on IsDisabled, and all three keys share one prefix.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TenantsCountCollector : ISpaceTelemetryCollectionCollector
    {
        readonly ICountDocuments<Tenant, string> tenantsCounter;

        public TenantsCountCollector(ICountDocuments<Tenant, string> tenantsCounter)
        {
            this.tenantsCounter = tenantsCounter;
        }

        public string TelemetryKey => "tenants";
        /// <summary>
        /// Derived keys: with the base key "tenants" these become "tenants.active" and
        /// "tenants.disabled".
        /// </summary>
        public string TelemetryActiveKey => TelemetryKey + ".active";
        public string TelemetryDisabledKey => TelemetryKey + ".disabled";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The active and disabled predicates are complementary, so the two counts add up to
            // the total whenever the three separate queries see the same data.
            return new Dictionary<string, object>
            {
                {TelemetryKey, tenantsCounter.SpaceWideCount(spaceId)},
                {TelemetryActiveKey, tenantsCounter.SpaceWideCount(spaceId, t => !t.IsDisabled)},
                {TelemetryDisabledKey, tenantsCounter.SpaceWideCount(spaceId, t => t.IsDisabled)}
            };
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new Dictionary<string, object>
            {
                {TelemetryKey, tenantsCounter.SystemWideCount()},
                {TelemetryActiveKey, tenantsCounter.SystemWideCount(t => !t.IsDisabled)},
                {TelemetryDisabledKey, tenantsCounter.SystemWideCount(t => t.IsDisabled)}
            };
        }
    }
}
