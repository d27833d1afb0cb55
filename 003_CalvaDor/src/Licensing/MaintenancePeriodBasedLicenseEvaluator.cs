using System.Linq;

namespace CalvaDor.Licensing
{
    // This is for version 3.0 and later.
    // Users are licensed for ValidFrom + 1 year, and are not eligible to use builds newer than that, but can continue to use earlier builds forever.
    // If an expiration date is set on the license, they can use builds released until the expiration date
    public class MaintenancePeriodBasedLicenseEvaluator : ILicenseEvaluator
    {
        private readonly MaintenancePeriodBasedLicenseDetails license;

        public MaintenancePeriodBasedLicenseEvaluator(MaintenancePeriodBasedLicenseDetails license)
        {
            this.license = license;
        }

        /// <summary>
        /// Runs both the release check and the limits check, then reports the first failure in that
        /// order, so an out-of-window release is reported ahead of an exceeded limit.
        /// </summary>
        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            var releaseEvaluator = new MaintenancePeriodReleaseEvaluator(license.ValidFrom, license.MaintenanceExpires);

            var nonComplianceChecks = new[]
            {
                releaseEvaluator.Evaluate(context),
                new LimitsLicenseEvaluator(license.Limits).Evaluate(context)
            };

            var nonCompliance = nonComplianceChecks.FirstOrDefault(x => x.IsCompliant == false) ?? ComplianceCheckResult.Compliant();
            return nonCompliance;
        }
    }
}
