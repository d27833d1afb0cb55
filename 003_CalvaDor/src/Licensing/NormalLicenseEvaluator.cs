/*
 * Decides license compliance by running three checks on the same context: major version,
 * maintenance period, and edition limits on projects, machines and users. It returns the first
 * failing result in that order, or a compliant result if none fails.
 */
using System;
using System.Linq;

namespace CalvaDor.Licensing
{
    public class NormalLicenseEvaluator : ILicenseEvaluator
    {
        readonly string edition;
        readonly int? projectLimit;
        readonly int? machineLimit;
        readonly int? userLimit;
        readonly DateTime? validFrom;
        readonly DateTime? maintenanceExpires;
        readonly Version licensedVersion;

        public NormalLicenseEvaluator(string edition, int? projectLimit, int? machineLimit, int? userLimit, DateTime? validFrom, Version licensedVersion, DateTime? maintenanceExpires)
        {
            this.edition = edition;
            this.projectLimit = projectLimit;
            this.machineLimit = machineLimit;
            this.userLimit = userLimit;
            this.validFrom = validFrom;
            this.licensedVersion = licensedVersion;
            this.maintenanceExpires = maintenanceExpires;
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            // The array is built before it is searched, so all three Evaluate calls always run,
            // even when an earlier one already fails.
            var checkers = new[]
            {
                new MajorVersionBasedReleaseEvaluator(licensedVersion).Evaluate(context),
                new MaintenancePeriodReleaseEvaluator(validFrom, maintenanceExpires).Evaluate(context),
                new LimitsLicenseEvaluator(edition, projectLimit, machineLimit, userLimit).Evaluate(context)
            };

            // Array order sets which failure is reported: if both the version and limits checks
            // fail, the version result is returned.
            return checkers.FirstOrDefault(x => !x.IsCompliant) ?? ComplianceCheckResult.Compliant();
        }
    }
}
