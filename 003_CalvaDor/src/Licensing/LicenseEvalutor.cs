/*
 * Decides whether a license key is honoured for the current server usage and returns a compliant
 * or non-compliant result with a message. Evaluate branches on the key. A trial is held to its own
 * limits until it expires, and to the free edition's limits after that. Other keys are rejected
 * first if obsolete, then if the running build is newer than their release window, and only then
 * checked against limits. The limit check tests nodes first, then a combined total of projects,
 * machines and users, and falls back to per-item limits only when that total is exceeded.
 */
using System;
using System.Linq;
using Octopus.Core.Licensing;
using Octopus.Shared.Util;

namespace CalvaDor.Licensing
{
    public class LicenseEvalutor
    {
        public static ComplianceCheckResult Evaluate(LicenseKey license, LicenseUsage usage)
        {
            if (license.IsTrial())
            {
                if (license.IsTrialExpired(usage.Now))
                    return EnforceFreeEditionForExpiredTrial(license, usage);
                else
                    return EnforceLimits(license, usage);
            }

            if (license.IsObsoleteVersionThatMustUpgrade())
                return EnforceRequiredUpgrade();

            // Runs before the limit check, so a key that does not cover the running version is
            // non-compliant whatever its usage.
            if (IsRunningVersionBuiltAfterMaitenanceExpired(license, usage, out string message))
                return ComplianceCheckResult.NonCompliant(message);

            return EnforceLimits(license, usage);
        }

        static ComplianceCheckResult EnforceRequiredUpgrade()
        {
            return ComplianceCheckResult.NonCompliant("Your license key is for a much older version of Octopus, and must be renewed. You may be eligible for a free upgrade - please visit http://licensing.example/LicenseUpgrade for details");
        }

        static ComplianceCheckResult EnforceFreeEditionForExpiredTrial(LicenseKey license, LicenseUsage usage)
        {
            string message;
            // An expired trial is judged against LicenseKey.Free rather than its own limits;
            // staying within them gives a compliant result with no message.
            if (!IsWithinLimits(LicenseKey.Free, usage, out message))
                return ComplianceCheckResult.NonCompliant(string.Format("Your trial Octopus license expired on {0}, and your usage exceeds the free Community edition limits. {1}", license.ValidTo?.LocalDateTime.ToLongDateString(), message));
            return ComplianceCheckResult.Compliant();
        }

        static ComplianceCheckResult EnforceLimits(LicenseKey license, LicenseUsage usage)
        {
            string noncomplianceMessage;
            if (!IsWithinLimits(license, usage, out noncomplianceMessage))
                return ComplianceCheckResult.NonCompliant(noncomplianceMessage);
            // The message may still hold the near-limit warning set by IsWithinLimits, so a
            // compliant result can carry text; otherwise it is null.
            return ComplianceCheckResult.Compliant(noncomplianceMessage);
        }

        static bool IsWithinLimits(LicenseKey license, LicenseUsage usage, out string message)
        {
            // Nodes are checked on their own and are not part of the combined total below; failing
            // here ends the check with the node message.
            if (!IsWithinLimit("node", license.NodeLimit, usage.NumberOfNodes, out message))
                return false;

            var max = license.MaxAllowableThings();
            if (max == null)
                return true; // unlimited

            var current = usage.NumberOfProjects + usage.NumberOfMachines + usage.NumberOfUsers;

            // If the total does not exceed the max, then allow it.
            if (current <= max.Value)
            {
                // The cast avoids integer division, which would give zero for every total below
                // the maximum. With a maximum of 100, a total of 85 gives 0.85 and the warning,
                // while 80 gives exactly 0.8 and no warning.
                if ((double)current / max.Value > 0.8)
                {
                    message = "You are close to reaching the limits in your Octopus Deploy license key. Consider disabling any machines, projects or users that are no longer active, or upgrading your license key.";
                }
                return true;
            }

            // Reached only when the combined total is over the maximum; each item is then held to
            // its own limit. The && chain stops at the first failing item, so that item's message
            // is returned; if all pass, the last call leaves message null. For example, a maximum
            // of 100 with 50 projects, 40 machines and 20 users (110) still passes when the limits
            // are 60, 50 and 25.
            return IsWithinLimit("project", license.ProjectLimit, usage.NumberOfProjects, out message)
                && IsWithinLimit("machine", license.MachineLimit, usage.NumberOfMachines, out message)
                && IsWithinLimit("user", license.UserLimit, usage.NumberOfUsers, out message);
        }

        static bool IsWithinLimit(string limitedItem, int? limit, int current, out string noncomplianceMessage)
        {
            // A null limit means the item is unlimited; the message is cleared so a pass never
            // carries text from an earlier check.
            if (limit == null || current <= limit)
            {
                noncomplianceMessage = null;
                return true;
            }
            noncomplianceMessage = string.Format("Unfortunately your license limits have been exceeded, and you will no longer be able to create or deploy releases. Your Octopus Deploy license only allows {0} active {1}. You currently have {2} active {3}.",
                limit, Humanize.Plural(limitedItem, limit.Value), current, Humanize.Plural(limitedItem, current));
            return false;
        }

        static bool IsRunningVersionBuiltAfterMaitenanceExpired(LicenseKey key, LicenseUsage usage, out string message)
        {
            message = null;
            // A key with no release cutoff, or a build dated no later than the cutoff, covers the
            // running version.
            if (key.LicensedForReleasesUntil == null || usage.RunningVersionBuildDate <= key.LicensedForReleasesUntil)
                return false;

            // Finds the earliest recorded release with the running version's major and minor
            // numbers, so patch builds are judged by when that feature version first shipped.
            var runningVersionRelease = usage.ReleaseHistory
                .Where(r => r.Version.ToFeatureVersion() == usage.RunningVersion.ToFeatureVersion())
                .OrderBy(r => r.Released)
                .FirstOrDefault();

            // If that first release fell within the cutoff, its later patch builds are covered
            // too: a running 3.14.2 built after the cutoff passes when 3.14.0 was released before
            // it.
            if (runningVersionRelease != null && runningVersionRelease.Released <= key.LicensedForReleasesUntil)
            {
                // Within range
                return false;
            }

            // Without a matching release, the message falls back to the running version and its
            // build date.
            var runningVersion = runningVersionRelease?.Version ?? usage.RunningVersion;
            var releasedDate = runningVersionRelease?.Released ?? usage.RunningVersionBuildDate;

            var extra = $"but {runningVersion} was released on {releasedDate.ToLocalTime().ToLongDateString()}";

            // The wording depends on whether the key states a maintenance expiry; otherwise it
            // describes a one-year window from ValidFrom that ends at LicensedForReleasesUntil.
            if (key.MaintenanceExpires != null)
            {
                message =
                    $"The license covers updates until {key.MaintenanceExpires.Value.ToLocalTime().DateTime.ToLongDateString()}, {extra}.";
            }
            else
            {
                message =
                    $"The license covers updates for one year starting {key.ValidFrom.Value.ToLocalTime().DateTime.ToLongDateString()}, which ended on {key.LicensedForReleasesUntil.Value:D}, {extra}.";
            }

            return true;
        }
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// ToString(2) keeps only major and minor, so 3.14.2 becomes 3.14, and equality on the
        /// parsed result ignores build and revision.
        /// </summary>
        public static Version ToFeatureVersion(this Version input)
        {
            return Version.Parse(input.ToString(2));
        }

        /// <summary>
        /// Applies the same reduction to a semantic version, using its numeric Version part.
        /// </summary>
        public static Version ToFeatureVersion(this Octopus.Client.Model.SemanticVersion input)
        {
            return Version.Parse(input.Version.ToString(2));
        }
    }
}
