/*
 * Reports how often each deprecated feature has been used, as one telemetry entry whose value is a
 * dictionary from deprecation id to usage count. The store is queried under the system runner, and
 * only rows with a positive count are kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class DeprecationUsagesCountCollector : ISystemTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<DeprecationUsage, DeprecationUsageId> usageStore;

        public DeprecationUsagesCountCollector(IReadOnlyDocumentStore<DeprecationUsage, DeprecationUsageId> usageStore)
        {
            this.usageStore = usageStore;
        }

        public string TelemetryKey => "deprecationusages";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            // Rows with zero usages are dropped in the query, so an instance that has never hit a
            // deprecation sends an empty dictionary. Counts are boxed to object to fit the value
            // type.
            var deprecationUsages = await usageStore.AsSystemRunner("DeprecationUsage is only accessible by system runner").Query()
                .Where(d => d.Usages > 0)
                .ToDictionaryAsync(d => d.Id.Value, d => (object)d.Usages, cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, deprecationUsages);
        }
    }
}
