/*
 * Gets the target count from TargetLimitUsageCalculator, passing the key's target limit, and lets
 * that same limit map the count to a warning level.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning
{
    public class TargetLicenseUsageWarningCalculator : ILicenseUsageWarningCalculator
    {
        readonly IRawSqlQueryExecutor sqlQueryExecutor;

        public TargetLicenseUsageWarningCalculator(IRawSqlQueryExecutor sqlQueryExecutor)
        {
            this.sqlQueryExecutor = sqlQueryExecutor;
        }

        public string Name => "Target";

        int GetUsage(LicenseKey licenseKey)
        {
            // A new calculator is built on each call over the injected SQL executor. The second
            // GetUsage argument is passed as 0.
            var workerLimitUsageCalculator = new TargetLimitUsageCalculator(sqlQueryExecutor);
            return workerLimitUsageCalculator.GetUsage(licenseKey.TargetLimit, 0);
        }

        public LimitWarningStatus GetLimitWarning(LicenseKey licenseKey)
        {
            var usage = GetUsage(licenseKey);
            return licenseKey.TargetLimit.GetLimitWarning(usage);
        }
    }
}
