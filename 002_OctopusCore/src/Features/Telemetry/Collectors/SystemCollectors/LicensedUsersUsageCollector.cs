/*
 * Reports current usage against the license's users limit, or 0 when the limit check returns no
 * status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicensedUsersUsageCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicensedUsersUsageCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensedusers";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // A null status becomes 0 below, so a zero here can mean either no users counted or no
            // status returned for this license.
            var userLimitStatus = cachedLicenseChecker.CheckCurrentLicense().GetLimitStatusIfRelevant<UsersLicenseLimit>();

            // For example, 18 users in use is sent as 18. A null status sends the literal int 0,
            // not a value from the status.
            return userLimitStatus != null ? 
                new KeyValuePair<string, object>(TelemetryKey, userLimitStatus.CurrentUsage) : 
                new KeyValuePair<string, object>(TelemetryKey, 0);
        }
    }
}
