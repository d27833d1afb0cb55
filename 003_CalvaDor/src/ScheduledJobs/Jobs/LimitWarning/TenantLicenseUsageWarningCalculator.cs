/*
 * Counts tenants through TenantUsageLimitCalculator and lets the license key's tenant limit map
 * that count to a warning level.
 */
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning
{
    public class TenantLicenseUsageWarningCalculator : ILicenseUsageWarningCalculator
    {
        readonly IRawSqlQueryExecutor sqlQueryExecutor;

        public TenantLicenseUsageWarningCalculator(IRawSqlQueryExecutor sqlQueryExecutor)
        {
            this.sqlQueryExecutor = sqlQueryExecutor;
        }

        public string Name => "Tenant";

        int GetUsage(bool countDisabled)
        {
            // A new calculator is built on each call over the injected SQL executor. countDisabled
            // comes from the tenant limit, and the second argument is passed as 0.
            var tenantLimitUsageCalculator = new TenantUsageLimitCalculator(sqlQueryExecutor);
            return tenantLimitUsageCalculator.GetUsage(countDisabled, 0);
        }

        public LimitWarningStatus GetLimitWarning(LicenseKey licenseKey)
        {
            var usage = GetUsage(licenseKey.TenantLimit.CountDisabled);
            return licenseKey.TenantLimit.GetLimitWarning(usage);
        }
    }
}
