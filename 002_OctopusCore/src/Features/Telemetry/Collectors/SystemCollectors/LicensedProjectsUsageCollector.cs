/*
 * Reports current usage against the license's projects limit, falling back to 0 when there is no
 * limit status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicensedProjectsUsageCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicensedProjectsUsageCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensedprojects";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // GetLimitStatusIfRelevant may return null. That case and a real usage of zero both
            // end up as 0 in the output.
            var limitStatus = cachedLicenseChecker.CheckCurrentLicense().GetLimitStatusIfRelevant<ProjectsLicenseLimit>();

            // With 40 projects counted the value is 40. With no status it is the boxed int 0, not
            // a value taken from the status.
            return limitStatus != null ? 
                new KeyValuePair<string, object>(TelemetryKey, limitStatus.CurrentUsage) : 
                new KeyValuePair<string, object>(TelemetryKey, 0);
        }
    }
}
