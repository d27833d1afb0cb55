/*
 * Reports current usage against the license's workers limit, or 0 when the limit check returns no
 * status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicensedWorkersUsageCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicensedWorkersUsageCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensedworkers";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // When GetLimitStatusIfRelevant returns null the result is 0. That is the same value a
            // real count of zero workers would give.
            var workerLimitStatus = cachedLicenseChecker.CheckCurrentLicense().GetLimitStatusIfRelevant<WorkersLicenseLimit>();

            // For example, 5 workers in use is sent as 5. A null status sends the literal int 0.
            return workerLimitStatus != null ? 
                new KeyValuePair<string, object>(TelemetryKey, workerLimitStatus.CurrentUsage) : 
                new KeyValuePair<string, object>(TelemetryKey, 0);
        }
    }
}
