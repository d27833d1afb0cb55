/*
 * Decides whether the running build falls inside a license's update period. The period ends at the
 * maintenance expiry if one is set, otherwise one year after ValidFrom. A build dated after that
 * is still allowed when the first release of its major.minor line shipped within the period.
 * Otherwise a message names the release and date that fell outside it.
 */
using System;
using System.Linq;

namespace CalvaDor.Licensing
{
    public class MaintenancePeriodReleaseEvaluator : ILicenseEvaluator
    {
        private readonly DateTime? validFrom;
        private readonly DateTime? maintenanceExpires;

        public MaintenancePeriodReleaseEvaluator(DateTime? validFrom, DateTime? maintenanceExpires)
        {
            this.validFrom = validFrom;
            this.maintenanceExpires = maintenanceExpires;
        }

        public DateTime? LicensedForReleasesUntil
        {
            get
            {
                // An expiry takes precedence whenever it is set, even if it is earlier than
                // ValidFrom plus one year. The value is null only when both dates are null, which
                // Evaluate treats as compliant.
                return maintenanceExpires ?? validFrom?.AddYears(1);
            }
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            if (LicensedForReleasesUntil == null)
                return ComplianceCheckResult.Compliant();

            if (context.RunningVersionBuildDate <= LicensedForReleasesUntil.Value)
                return ComplianceCheckResult.Compliant();

            // ToString(2) keeps major.minor, so a running 2.6.3 matches a 2.6 entry. Ordering by
            // Released and taking the first picks the earliest release of that line. A patch built
            // after the period therefore passes if its feature release shipped within it.
            var nextRelease = context.ReleaseHistory
                .Where(r => r.Version.Version.ToString(2) == context.RunningVersion.ToString(2))
                .OrderBy(r => r.Released)
                .FirstOrDefault();

            if (nextRelease != null && nextRelease.Released <= LicensedForReleasesUntil)
                return ComplianceCheckResult.Compliant();

            // Without a matching history entry, the running version and its build date are
            // reported instead.
            var releaseThatAppliesVersion = nextRelease != null
                ? nextRelease.Version.Version
                : context.RunningVersion;

            var releaseThatAppliesDateTime = nextRelease != null
                ? nextRelease.Released
                : context.RunningVersionBuildDate;

            var formattedReleaseDate = string.Format("but {0} was released on {1}", releaseThatAppliesVersion, releaseThatAppliesDateTime.ToLocalTime().ToLongDateString());

            // validFrom.Value is non-null in the first branch: LicensedForReleasesUntil is
            // non-null and maintenanceExpires is null, so the end date must have come from
            // validFrom.
            var noncompliance =
                    maintenanceExpires == null
                    ? string.Format("The license covers updates for one year starting {0}, which ended on {1}, {2}.", validFrom.Value.ToLocalTime().ToLongDateString(), LicensedForReleasesUntil.Value.ToString("D"), formattedReleaseDate)
                    : string.Format("The license covers updates until {0}, {1}.", maintenanceExpires.Value.ToLocalTime().ToLongDateString(), formattedReleaseDate);

            return ComplianceCheckResult.NonCompliant(noncompliance);
        }
    }
}
