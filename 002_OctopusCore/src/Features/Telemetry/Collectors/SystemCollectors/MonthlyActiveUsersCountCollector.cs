/*
 * Counts users active in the last 30 days. The count comes from one of two usage calculators,
 * chosen by whether the effective license key is a cloud key or a self-hosted one. Unlike the
 * other license collectors, this one calls ILicenseChecker, not the cached checker. It checks the
 * license, picks the calculator from the effective key, and then asks that calculator for activity
 * since a start time taken from the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class MonthlyActiveUsersCountCollector : ISystemTelemetryCollector
    {
        private readonly ILicenseChecker licenseChecker;
        private readonly SelfHostedUserUsageCalculator selfHostedUserUsageCalculator;
        private readonly OctopusCloudUserUsageCalculator octopusCloudUserUsageCalculator;
        private readonly IClock clock;

        public MonthlyActiveUsersCountCollector(ILicenseChecker licenseChecker, SelfHostedUserUsageCalculator selfHostedUserUsageCalculator, OctopusCloudUserUsageCalculator octopusCloudUserUsageCalculator, IClock clock)
        {
            this.licenseChecker = licenseChecker;
            this.selfHostedUserUsageCalculator = selfHostedUserUsageCalculator;
            this.octopusCloudUserUsageCalculator = octopusCloudUserUsageCalculator;
            this.clock = clock;
        }

        public string TelemetryKey => "monthlyactiveusers";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var result = licenseChecker.CheckCurrentLicense();
            var calculator = SelectUserUsageCalculator(result.EffectiveLicenseKey);

            // The window is a fixed 30 days back from UTC now, not a calendar month. A collection
            // at noon UTC counts activity since noon 30 days earlier, whatever the length of the
            // month.
            var dateSince = clock.GetUtcTime() - TimeSpan.FromDays(30);
            return new KeyValuePair<string, object>(TelemetryKey, calculator.GetActiveUserCountSince(dateSince));
        }

        /// <summary>
        /// IsOctopusCloud alone decides the choice. Both calculators implement
        /// IUserUsageCalculator, so Collect is the same whichever one is returned.
        /// </summary>
        IUserUsageCalculator SelectUserUsageCalculator(LicenseKey licenseKey)
        {
            return licenseKey.IsOctopusCloud() ? octopusCloudUserUsageCalculator : selfHostedUserUsageCalculator;
        }
    }
}
