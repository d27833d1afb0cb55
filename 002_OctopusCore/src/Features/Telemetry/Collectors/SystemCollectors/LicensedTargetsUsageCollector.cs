/*
 * Reports current usage against the license's deployment targets limit, or 0 when the limit check
 * returns no status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicensedTargetsUsageCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicensedTargetsUsageCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensedtargets";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // A null result from GetLimitStatusIfRelevant is folded into 0 below. The output
            // cannot show whether the limit was absent or simply unused.
            var limitStatus = cachedLicenseChecker.CheckCurrentLicense().GetLimitStatusIfRelevant<TargetsLicenseLimit>();

            // For example, 250 targets in use is sent as 250. A missing status gives the literal
            // int 0.
            return limitStatus != null ? 
                new KeyValuePair<string, object>(TelemetryKey, limitStatus.CurrentUsage) : 
                new KeyValuePair<string, object>(TelemetryKey, 0);
        }
    }
}
