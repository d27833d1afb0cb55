/*
 * Turns a parsed licence key and a usage snapshot into a ComplianceCheckResult. Evaluate picks one
 * path: trials are checked against their own limits, or against the free edition's limits once
 * expired. Other keys fail if they are obsolete or if the running build falls after the period of
 * updates they cover, and otherwise go to the limit check. IsWithinLimits does the counting and
 * writes the message, which the two Enforce methods map onto result kinds.
 */
using System;
using System.Linq;
using Octopus.Shared.Util;

namespace CalvaDor.Licensing
{
    public class LicenseEvaluator
    {
        enum CheckLimitResult
        {
            OverLimit,
            NearLimits,
            WithinLimits
        }

        public static ComplianceCheckResult Evaluate(LicenseKey license, LicenseUsage usage)
        {
            // Trial keys always return from this branch, so the obsolete-version and maintenance
            // checks below apply only to non-trial keys.
            if (license.IsTrial())
            {
                if (license.IsTrialExpired(usage.Now))
                {
                    return EnforceFreeEditionForExpiredTrial(license, usage);
                }

                return EnforceLimits(license, usage);
            }

            if (license.IsObsoleteVersionThatMustUpgrade())
            {
                return EnforceRequiredUpgrade();
            }

            string maintenanceExpiredMsg;
            if (IsRunningVersionBuiltAfterMaitenanceExpired(license, usage, out maintenanceExpiredMsg))
            {
                return ComplianceCheckResult.NonCompliant(maintenanceExpiredMsg);
            }

            return EnforceLimits(license, usage);
        }

        private static ComplianceCheckResult EnforceRequiredUpgrade()
        {
            const string message = "Your license key is for a much older version of Octopus, and must be renewed. You may be eligible for a free upgrade. http://go.example/LicenseUpgrade";
            return ComplianceCheckResult.NonCompliant(message);
        }

        private static ComplianceCheckResult EnforceFreeEditionForExpiredTrial(LicenseKey license, LicenseUsage usage)
        {
            string message;
            // Usage is measured against LicenseKey.Free, not against the expired trial's own
            // limits.
            var result = IsWithinLimits(LicenseKey.Free, usage, out message);

            switch (result)
            {
                case CheckLimitResult.WithinLimits:
                // An expired trial that is near the free limits still gets a plain Compliant
                // result, so IsNearLimit stays false on this path.
                case CheckLimitResult.NearLimits:
                    return ComplianceCheckResult.Compliant(message);
                case CheckLimitResult.OverLimit:
                    return ComplianceCheckResult.NonCompliant($"Your trial Octopus license expired on {license.ValidTo?.LocalDateTime.ToLongDateString()}, and your usage exceeds the free Community edition limits. {message}");
                default:
                    throw new ApplicationException($"Unexpected value for CheckLimitResult - {result}.");
            }
        }

        private static ComplianceCheckResult EnforceLimits(LicenseKey license, LicenseUsage usage)
        {
            string message;
            var result = IsWithinLimits(license, usage, out message);

            switch (result)
            {
                case CheckLimitResult.WithinLimits:
                    return ComplianceCheckResult.Compliant(message);
                case CheckLimitResult.NearLimits:
                    return ComplianceCheckResult.CompliantButNearLimit(message);
                case CheckLimitResult.OverLimit:
                    return ComplianceCheckResult.NonCompliant(message);
                default:
                    throw new ApplicationException($"Unexpected value for CheckLimitResult - {result}.");
            }
        }

        static CheckLimitResult IsWithinLimits(LicenseKey license, LicenseUsage usage, out string message)
        {
            // The node limit is checked first and on its own; exceeding it ends the check with
            // OverLimit before the combined total is looked at.
            if (!IsWithinLimit("node", license.NodeLimit, usage.NumberOfNodes, out message))
            {
                message = $"{message} Read our documentation on how to prevent this error from occurring. http://go.example/TroubleshootingNodeLimitsExceededError";
                return CheckLimitResult.OverLimit;
            }

            var max = license.MaxAllowableThings();

            // No combined maximum means only the node limit applies, and message is still null
            // here from IsWithinLimit.
            if (max == null)
            {
                return CheckLimitResult.WithinLimits;
            }

            // Only categories that have a limit on the key add to the total. For example, with
            // machine and project limits set, a null user limit, and 5 machines, 3 users and 2
            // projects, the total is 7.
            var actualTotal = 0;
            if (license.MachineLimit != null) actualTotal += usage.NumberOfMachines;
            if (license.UserLimit != null) actualTotal += usage.NumberOfUsers;
            if (license.ProjectLimit != null) actualTotal += usage.NumberOfProjects;

            if (actualTotal <= max.Value)
            {
                //Close to reaching license limits
                if (actualTotal / ((double)max.Value) > 0.8) 
                {
                    message = "You are close to reaching the limits in your Octopus Deploy license key. Consider disabling any machines, projects or users that are no longer active, or upgrading your license key.";
                    return CheckLimitResult.NearLimits;
                }

                return CheckLimitResult.WithinLimits;
            }

            // The exceeded message lists all three counts, including any category that was left
            // out of the total.
            message = "Unfortunately your license limits have been exceeded; you will no longer be able to create or deploy releases. " +
                $"Your Octopus Deploy license only allows {max.Value} active 'things', however you currently have {actualTotal} (" +
                $"{usage.NumberOfProjects} active {"project".Plural(usage.NumberOfProjects)}, " +
                $"{usage.NumberOfMachines} active {"machine".Plural(usage.NumberOfMachines)} and " +
                $"{usage.NumberOfUsers} active {"user".Plural(usage.NumberOfUsers)}).";
            return CheckLimitResult.OverLimit;
        }

        static bool IsWithinLimit(string limitedItem, int? limit, int current, out string noncomplianceMessage)
        {
            // A null limit means unlimited, and a count equal to the limit still passes.
            if (limit == null || current <= limit)
            {
                noncomplianceMessage = null;
                return true;
            }

            noncomplianceMessage = $"Unfortunately your license limits have been exceeded, " +
                "you will no longer be able to create or deploy releases. " +
                $"Your Octopus Deploy license only allows {limit} active {limitedItem.Plural(limit.Value)}. " +
                $"You currently have {current} active {limitedItem.Plural(current)}.";
            return false;
        }

        /// <summary>
        /// Returns true with a message when the running build falls outside the period of updates
        /// the key covers. A build dated on or before LicensedForReleasesUntil passes at once;
        /// otherwise the build is traced back to a release in the history, and that release's date
        /// is compared instead.
        /// </summary>
        static bool IsRunningVersionBuiltAfterMaitenanceExpired(LicenseKey key, LicenseUsage usage, out string message)
        {
            message = null;

            if (key.LicensedForReleasesUntil == null)
            {
                return false; // New license
            }

            if (usage.RunningVersionBuildDate <= key.LicensedForReleasesUntil.Value)
            {
                //Running version was built within the range for which the license is valid
                return false;
            }

            OctopusRelease release;
            if (usage.RunningVersion.IsPrerelease)
            {
                //If a pre-release, check against most recent release that was before this release and if that was OK
                release = usage.ReleaseHistory
                    .Where(r => r.Version < usage.RunningVersion)
                    .OrderBy(r => r.Version)
                    .LastOrDefault();

                // For example, running 3.6.0-beta with both 3.5 and 3.6 in the history picks 3.5,
                // the highest version strictly below it, because a prerelease sorts below its own
                // release.
                if (release != null && release.Released <= key.LicensedForReleasesUntil)
                {
                    return false; //Version we derived from was within validity period
                }
            }
            else
            {
                //If not prerelease then check against release date to see what feature release this was patched from
                release = usage.ReleaseHistory.Where(r => r.Version.ToFeatureVersion() == usage.RunningVersion.ToFeatureVersion())
                    .OrderBy(r => r.Released)
                    .FirstOrDefault();

                // Ordering by release day and taking the first picks the earliest release in the
                // same feature line, so a patch built after the cutoff still passes when that
                // feature release came out on or before it.
                if (release != null && release.Released <= key.LicensedForReleasesUntil)
                {
                    return false; //Version we patched from was within validity period
                }
            }

            // If no release was found, the message falls back to the running version and its build
            // date. If one was found but came out after the cutoff, that release is named.
            var runningFeatureRelease = release?.Version ?? usage.RunningVersion;
            var released = release?.Released ?? usage.RunningVersionBuildDate;
            var versionInfo = $"and {usage.RunningVersion} is considered to be part of the {runningFeatureRelease} feature release which was released on {released.ToLocalTime().ToLongDateString()}";

            // The wording depends on whether the key states MaintenanceExpires; without it, the
            // message describes the period as one year starting at ValidFrom.
            message = key.MaintenanceExpires == null
                ? $"The license covers updates for one year starting {key.ValidFrom?.ToLocalTime().DateTime.ToLongDateString()}, which ended on {key.LicensedForReleasesUntil.Value.ToString("D")}, {versionInfo}."
                : $"The license covers updates until {key.MaintenanceExpires.Value.ToLocalTime().DateTime.ToLongDateString()}, {versionInfo}.";

            return true;
        }
    }
}
