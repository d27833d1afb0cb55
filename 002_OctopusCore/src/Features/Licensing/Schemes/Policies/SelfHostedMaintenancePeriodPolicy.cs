/*
 * Checks the license's maintenance period against the running build and against lists of candidate
 * releases. Release dates come from the embedded release history. A version is covered if its own
 * release date, or that of the feature release it is counted under, is on or before the key's
 * effective end date. Apply first blocks key activities when the running build is not covered,
 * then adds one message about how far the end date is from today. RemoveNonCompliantReleases
 * filters candidate releases with the same coverage rule.
 */
using System;
using System.Globalization;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedMaintenancePeriodPolicy : ILicensingPolicy
    {
        /// <summary>
        /// Renewal link text appended to the uncovered-version error and to both expiry warnings.
        /// </summary>
        static readonly string UpgradeMessage = "Please visit " + OctoLink.Create("licenseupgrade") + " to renew your license.";
        readonly IClock clock;
        readonly IRunningCalvaDorSoftwareDetailsForLicensing softwareDetails;

        public SelfHostedMaintenancePeriodPolicy(IClock clock, IRunningCalvaDorSoftwareDetailsForLicensing softwareDetails)
        {
            this.clock = clock;
            this.softwareDetails = softwareDetails;
        }

        /// <summary>
        /// An empty key allows no release, and trial or initialisation keys allow every candidate.
        /// Otherwise a release is kept when it, or its feature release, came out on or before the
        /// effective end date. Example: a patch released after the end date stays in the list when
        /// its feature release came out before that date.
        /// </summary>
        public OctopusRelease[] RemoveNonCompliantReleases(LicenseKey licenseKey, OctopusRelease[] candidateReleases)
        {
            if (licenseKey.IsEmpty())
            {
                return Array.Empty<OctopusRelease>();
            }

            if (licenseKey.IsSelfHostedTrial() || licenseKey.IsSelfHostedInitialisationLicense())
            {
                return candidateReleases;
            }

            return candidateReleases
                .Where(r => IsReleaseCoveredByMaintenancePeriod(licenseKey.EffectiveEndDate, r)
                            || IsReleaseCoveredByMaintenancePeriod(licenseKey.EffectiveEndDate, GetMostAppropriateFeatureReleaseForLicensing(r.Version)))
                .ToArray();
        }

        /// <summary>
        /// Trial, Subscription, Starter and initialisation keys skip this policy entirely, and an
        /// empty key gets only the blocking error.
        /// </summary>
        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            if (resultBuilder.EffectiveLicenseKey.IsSelfHostedTrial()
                || resultBuilder.EffectiveLicenseKey.Kind == LicenseKey.LicenseKind.Subscription
                || resultBuilder.EffectiveLicenseKey.Kind == LicenseKey.LicenseKind.Starter
                || resultBuilder.EffectiveLicenseKey.IsSelfHostedInitialisationLicense())
            {
                return;
            }

            if (resultBuilder.EffectiveLicenseKey.IsEmpty())
            {
                resultBuilder.AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId, $"You are not licensed to run any version of CalvaDor." +
                                                                 $" You will be prevented from performing certain key actions," +
                                                                 $" like creating and deploying releases. Please contact sales@vendor.example.", false, LicenseMessagePolicy.MaintenancePeriodPolicy);
                return;
            }

            var effectiveEndDate = resultBuilder.EffectiveLicenseKey.EffectiveEndDate;

            // The method carries on after this error, so an expiry message is still added below
            // it.
            if (!IsRunningSoftwareCoveredByMaintenancePeriod(effectiveEndDate))
            {
                IVersion runningVersion = softwareDetails.GetRunningVersion();
                IVersion effectiveToRelease = runningVersion;
                var runningBuildDate = softwareDetails.GetRunningVersionBuildDate();
                var effectiveReleaseDate = runningBuildDate;
                // When a feature release is found, its version and release date replace the
                // running build's in the message, since coverage was judged on them.
                var mostAppropriateFeatureRelease = GetMostAppropriateFeatureReleaseForLicensing(runningVersion);
                if (mostAppropriateFeatureRelease != null)
                {
                    effectiveToRelease = mostAppropriateFeatureRelease.Version;
                    effectiveReleaseDate = mostAppropriateFeatureRelease.Released;
                }

                // Days from the end date to the effective release date, e.g. an end date 10 days
                // before that release gives 10.
                var daysSinceMaintenancePeriod = effectiveEndDate.DaysUntil(effectiveReleaseDate);

                // Dates use the invariant culture's long date pattern, so the text does not depend
                // on the server's locale.
                resultBuilder.AddErrorMessageAndPreventActivities(LicenseKey.CoreLicenseFeatureId, $"You are not licensed to run CalvaDor {runningVersion}" +
                                                                 $" which is considered to be part of the {effectiveToRelease} feature release." +
                                                                 $" It was released on {effectiveReleaseDate.ToString("D", CultureInfo.InvariantCulture)}." +
                                                                 $" Your maintenance period ended on {effectiveEndDate.ToString("D", CultureInfo.InvariantCulture)}" +
                                                                 $" ({daysSinceMaintenancePeriod} {"day".Plural(daysSinceMaintenancePeriod)} before this version of CalvaDor was released)." +
                                                                 $" You will be prevented from performing certain key actions, like creating and deploying releases." +
                                                                 $" {UpgradeMessage}", false, LicenseMessagePolicy.MaintenancePeriodPolicy);
            }

            // Days from today to the end date, which turns negative once the date has passed.
            var daysUntilMaintenanceExpired = clock.NowUtcLocalDate().DaysUntil(effectiveEndDate);

            // Zero counts as expired, so the end date itself reads as 0 days ago. From 1 to 29
            // days gives the warning below, and 30 or more gives an info message.
            if (daysUntilMaintenanceExpired <= 0)
            {
                var daysExpired = -daysUntilMaintenanceExpired;
                resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"The maintenance period for your CalvaDor expired on {effectiveEndDate.ToString("D", CultureInfo.InvariantCulture)} ({daysExpired} {"day".Plural(daysExpired)} ago)." +
                                                                                 $" This means you are entitled to install any release of CalvaDor released before this date. {UpgradeMessage}", false, LicenseMessagePolicy.MaintenancePeriodPolicy);
            }
            else if (daysUntilMaintenanceExpired < 30)
            {
                resultBuilder.AddWarningMessage(LicenseKey.CoreLicenseFeatureId, $"The maintenance period for your CalvaDor is just about to expire on {effectiveEndDate.ToString("D", CultureInfo.InvariantCulture)} (in {daysUntilMaintenanceExpired} {"day".Plural(daysUntilMaintenanceExpired)})." +
                                                                                 $" {UpgradeMessage}", false, LicenseMessagePolicy.MaintenancePeriodPolicy);
            }
            else if (effectiveEndDate > LicenseKey.MinimumLicenceDate && effectiveEndDate < LicenseKey.MaximumLicenceDate)
            {
                resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId, $"The maintenance period for your CalvaDor will expire on {effectiveEndDate.ToString("D", CultureInfo.InvariantCulture)} (in {daysUntilMaintenanceExpired} {"day".Plural(daysUntilMaintenanceExpired)}).", false, LicenseMessagePolicy.MaintenancePeriodPolicy);
            }
            else
            {
                resultBuilder.AddInfoMessage(LicenseKey.CoreLicenseFeatureId, $"The maintenance period for your license never expires. You can upgrade to any version of CalvaDor at any time!", false, LicenseMessagePolicy.MaintenancePeriodPolicy);
            }
        }

        /// <summary>
        /// A build dated on or before the end date is covered outright; a later build is still
        /// covered when the feature release it belongs to came out by then.
        /// </summary>
        bool IsRunningSoftwareCoveredByMaintenancePeriod(NodaTime.LocalDate effectiveEndDate)
        {
            if (softwareDetails.GetRunningVersionBuildDate() <= effectiveEndDate)
            {
                return true;
            }

            var mostAppropriateFeatureRelease = GetMostAppropriateFeatureReleaseForLicensing(softwareDetails.GetRunningVersion());
            return IsReleaseCoveredByMaintenancePeriod(effectiveEndDate, mostAppropriateFeatureRelease);
        }

        OctopusRelease GetMostAppropriateFeatureReleaseForLicensing(IVersion version)
        {
            var releaseHistory = EmbeddedOctopusReleaseHistoryProviderForLicensing.GetReleaseHistoryUpTo(version);

            // A pre-release version is matched to the highest-versioned history entry below it
            // rather than by feature version.
            if (version.IsPrerelease)
            {
                // Always use the most recent release for all pre-release versions because of the way we do not treat pre-releases as
                // proper releases in the release history - so we lack an official release date for pre-releases!
                // Note: We can't _completely_ ignore the version of a pre-release since it might be a valid cut-off point - those cases
                //       are handled by not requiring the pre-release in the initial Where filtering and should be accounted for by the
                //       fallback to the most recent release that will be included as a cut-off.
                return releaseHistory.Where(r => r.Version.CompareTo(version) < 0).OrderBy(r => r.Version).LastOrDefault() ?? EmbeddedOctopusReleaseHistoryProviderForLicensing.GetMostRecentRelease();
            }

            // For a stable version, the earliest-released history entry sharing its feature
            // version is chosen; when none matches, the most recent release is used instead.
            return releaseHistory.Where(r => r.Version.ToFeatureVersion().Equals(version.ToFeatureVersion())).OrderBy(r => r.Released).FirstOrDefault() ?? EmbeddedOctopusReleaseHistoryProviderForLicensing.GetMostRecentRelease();
        }

        /// <summary>
        /// The comparison is inclusive, so a release dated on the end date itself is covered.
        /// </summary>
        static bool IsReleaseCoveredByMaintenancePeriod(NodaTime.LocalDate effectiveEndDate, OctopusRelease candidateRelease)
        {
            return candidateRelease.Released <= effectiveEndDate;
        }
    }
}
