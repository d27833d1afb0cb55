using System.Linq;

namespace CalvaDor.Licensing
{
    // This is for version 2.0 and earlier.
    // Users are licensed for a specific major version, and are not eligible to use builds newer than that
    public class MajorVersionBasedLicenseEvaluator : ILicenseEvaluator
    {
        private readonly MajorVersionBasedLicenseDetails license;

        public MajorVersionBasedLicenseEvaluator(MajorVersionBasedLicenseDetails license)
        {
            this.license = license;
        }

        /// <summary>
        /// Same ordering as the maintenance evaluator: the version failure is reported before any
        /// limit failure.
        /// </summary>
        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            var releaseEvaluator = new MajorVersionBasedReleaseEvaluator(license.LicensedVersion);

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
