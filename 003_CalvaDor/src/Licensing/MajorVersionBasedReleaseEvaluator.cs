/*
 * Flags a running server whose major version is above the licensed one, but only for licenses of
 * major 0 or 1.
 */
using System;

namespace CalvaDor.Licensing
{
    public class MajorVersionBasedReleaseEvaluator : ILicenseEvaluator
    {
        private readonly Version licensedVersion;

        public MajorVersionBasedReleaseEvaluator(Version licensedVersion)
        {
            this.licensedVersion = licensedVersion;
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            // A 1.6 license on a 2.1 server fails, while on 1.9 it passes because only majors are
            // compared. A null licensed version always passes.
            if (licensedVersion != null && licensedVersion.Major < 2 && context.RunningVersion.Major > licensedVersion.Major)
                return ComplianceCheckResult.NonCompliant(string.Format("The license is for version {0}, while the running server is version {1}. You may be eligible for a free upgrade - please visit http://licensing.example/LicenseUpgrade for details.", licensedVersion, context.RunningVersion));

            return ComplianceCheckResult.Compliant();
        }
    }
}
