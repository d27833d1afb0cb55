/*
 * Licensing rules for Octopus Cloud keys. Check applies the trial period policy to trial keys and
 * the subscription period policy to other keys, then the limits policy and the feature policy, in
 * that order, on one result builder. The limits policy is injected. The period and feature
 * policies are built once in the constructor from the clock and the feature policies. Each
 * CanSafely query creates a fresh builder for the key and defers to the limits policy, so no
 * result is shared between calls. Release filtering and adding nodes are not limited by this
 * scheme.
 */
using System;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes
{
    public class OctopusCloudLicensingScheme : ILicensingScheme
    {
        readonly OctopusCloudSubscriptionPeriodPolicy octopusCloudSubscriptionPeriodPolicy;
        readonly OctopusCloudTrialPeriodPolicy octopusCloudTrialPeriodPolicy;
        readonly OctopusCloudLimitsLicensePolicy octopusCloudLimitsLicensePolicy;
        /// <summary>
        /// Wraps the injected feature policies. Used by Check and by the feature queries.
        /// </summary>
        readonly LicenseFeaturesLicensePolicyWrapper licenseFeaturesLicensePolicy;


        public OctopusCloudLicensingScheme(IClock clock, ILicenseFeaturePolicy[] licensingFeaturePolicies, OctopusCloudLimitsLicensePolicy octopusCloudLimitsLicensePolicy)
        {
            this.octopusCloudLimitsLicensePolicy = octopusCloudLimitsLicensePolicy;
            octopusCloudSubscriptionPeriodPolicy = new OctopusCloudSubscriptionPeriodPolicy(clock);
            octopusCloudTrialPeriodPolicy = new OctopusCloudTrialPeriodPolicy(clock);
            licenseFeaturesLicensePolicy = new LicenseFeaturesLicensePolicyWrapper(licensingFeaturePolicies);
        }

        /// <summary>
        /// Every policy writes into the same builder, so Build returns their combined findings.
        /// </summary>
        public LicenseCheckResult Check(LicenseKey licenseKey)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            if (licenseKey.IsTrial())
                octopusCloudTrialPeriodPolicy.Apply(builder);
            else
                octopusCloudSubscriptionPeriodPolicy.Apply(builder);

            octopusCloudLimitsLicensePolicy.Apply(builder);
            licenseFeaturesLicensePolicy.Apply(builder);
            return builder.Build();
        }

        /// <summary>
        /// Returns the input array itself, so every candidate release is allowed.
        /// </summary>
        public OctopusRelease[] RemoveNonCompliantReleases(LicenseKey licenseKey, OctopusRelease[] candidateReleases)
        {
            return candidateReleases;
        }

        /// <summary>
        /// Always true, whatever the count.
        /// </summary>
        public bool CanSafelyAddNodes(LicenseKey licenseKey, int count)
        {
            return true;
        }

        public bool CanSafelyAddUser(LicenseKey licenseKey, User newUserToAdd)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyAddUser(builder, newUserToAdd);
        }

        public bool CanSafelyAddProjects(LicenseKey licenseKey, int count)
        {
            // Keys where IsPtm is false allow any number of projects without consulting the limits
            // policy.
            if (!licenseKey.IsPtm())
                return true;

            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyAddProjects(builder, count);
        }

        public bool CanSafelyEnableProject(LicenseKey licenseKey)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyEnableProject(builder);
        }

        public bool CanSafelyAddTargets(LicenseKey licenseKey, DeploymentTargetType targetType, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyAddTargets(builder, targetType, count);
        }

        public bool CanSafelyEnableTarget(LicenseKey licenseKey)
        {
               var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyEnableTarget(builder);
        }

        public bool CanSafelyAddWorkers(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyAddWorkers(builder, count);
        }

        public bool CanSafelyAddSpaces(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyAddSpaces(builder, count);
        }

        public bool CanSafelyAddTenants(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyAddTenants(builder, count);
        }

        public bool CanSafelyEnableTenant(LicenseKey licenseKey)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelyEnableTenant(builder);
        }

        /// <summary>
        /// Returns a LicenseValidationResult instead of a bool, so the caller gets the details, not
        /// just yes or no.
        /// </summary>
        public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseKey licenseKey, ReleaseRetentionPolicy retentionPolicy)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelySetReleaseRetentionPolicy(builder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseKey licenseKey, SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelySetDefaultReleaseRetentionPolicy(builder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseKey licenseKey, int? retentionPeriod)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);

            return octopusCloudLimitsLicensePolicy.CanSafelySetPackageRetentionPolicy(builder, retentionPeriod);
        }

        public bool CanUseFeature<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            // Requires the key to carry the feature and the feature policy to allow it. HasFeature
            // below checks only whether the feature is present.
            return licenseKey.GetFeature<T>() != null && licenseFeaturesLicensePolicy.CanUseFeature<T>(licenseKey);
        }

        public bool HasFeature<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            return licenseKey.GetFeature<T>() != null;
        }

        public LicenseFeatureState GetFeatureState<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            // Goes straight to the wrapper without first checking that the key carries the
            // feature.
            return licenseFeaturesLicensePolicy.GetFeatureState<T>(licenseKey);
        }

        public bool IsTelemetryEnforced(LicenseKey licenseKey)
        {
            return licenseKey.IsTelemetryEnforced;
        }

        private LicenseCheckResultBuilder GetLicenseCheckResultBuilder(LicenseKey licenseKey)
        {
            // A null key throws ArgumentNullException; callers are expected to pass
            // LicenseKey.Empty instead. Every method that builds a result goes through this check.
            if (licenseKey == null)
                throw new ArgumentNullException(nameof(licenseKey), "Please use LicenseKey.Empty instead of null.");

            return new LicenseCheckResultBuilder(licenseKey);
        }
    }
}
