/*
 * Reports how many tenant variable documents exist, either within one space or across the whole
 * system, as a single telemetry key/value pair. Both methods read through the injected document
 * counter and report under the same key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TenantSuppliedVariablesCountCollector : ISpaceTelemetryCollector
    {
        readonly ICountDocuments<TenantVariable, string> tenantSuppliedVariablesCounter;

        public TenantSuppliedVariablesCountCollector(ICountDocuments<TenantVariable, string> tenantSuppliedVariablesCounter)
        {
            this.tenantSuppliedVariablesCounter = tenantSuppliedVariablesCounter;
        }

        /// <summary>
        /// Key under which both the per-space count and the system-wide count are reported.
        /// </summary>
        public string TelemetryKey => "tenantsuppliedvariables";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Awaiting an already completed task only keeps the method asynchronous; the count
            // itself is obtained synchronously on the next line.
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, tenantSuppliedVariablesCounter.SpaceWideCount(spaceId));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, tenantSuppliedVariablesCounter.SystemWideCount());
        }
    }
}
