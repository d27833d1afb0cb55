/*
 * Reports current usage against the license's nodes limit, or 0 when the limit check returns no
 * status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicensedNodesUsageCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicensedNodesUsageCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensednodes";


        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // A null status is reported as 0. A zero in telemetry therefore does not tell "no
            // nodes in use" apart from "no status for this license".
            var nodesLimitStatus = cachedLicenseChecker.CheckCurrentLicense().GetLimitStatusIfRelevant<NodesLicenseLimit>();

            // For example, 12 nodes in use is sent as 12, while a null status sends the literal
            // int 0.
            return nodesLimitStatus != null ? 
                new KeyValuePair<string, object>(TelemetryKey, nodesLimitStatus.CurrentUsage) : 
                new KeyValuePair<string, object>(TelemetryKey, 0);
        }
    }
}
