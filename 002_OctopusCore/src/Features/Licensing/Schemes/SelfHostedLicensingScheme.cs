/*
 * Runs license checks for self-hosted installations by passing a builder through a fixed chain of
 * policies. Every key first goes through GetLicenseCheckResultBuilder, which rejects null and lets
 * the empty-license policy correct the key, so later steps read builder.EffectiveLicenseKey rather
 * than the key passed in. Check applies the maintenance-period, subscription-expiry,
 * starter-expiry, limits and feature policies in turn and then builds the result. Each CanSafely
 * method builds a fresh builder and asks one limits or tenant policy about a planned change.
 * Feature questions go to the feature wrapper using the key as given.
 */
using System;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Users;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes
{
    public class SelfHostedLicensingScheme : ILicensingScheme
    {
        readonly SelfHostedMaintenancePeriodPolicy selfHostedMaintenancePeriodPolicy;
        readonly SelfHostedSubscriptionExpiryPolicy selfHostedSubscriptionExpiryPolicy;
        readonly SelfHostedLimitsLicensePolicy selfHostedLimitsLicensePolicy;
        readonly SelfHostedTenantLimitPolicy selfHostedTenantLimitPolicy;
        readonly SelfHostedStarterExpiryPolicy selfHostedStarterExpiryPolicy;
        readonly LicenseFeaturesLicensePolicyWrapper licenseFeaturesLicensePolicy;

        //This is not set against the result builder, but used to "correct" the LicenseKey in that
        readonly SelfHostedEmptyLicenseMeansInitialisationLicensePolicy selfHostedEmptyLicenseMeansInitialisationLicensePolicy = new();

        /// <summary>
        /// The limits and tenant policies are injected. The maintenance, expiry and feature
        /// policies are built here, with the maintenance policy and both expiry policies sharing
        /// the injected clock.
        /// </summary>
        public SelfHostedLicensingScheme(
            IClock clock,
            IRunningCalvaDorSoftwareDetailsForLicensing softwareDetails,
            ILicenseFeaturePolicy[] licensingFeaturePolicies,
            SelfHostedLimitsLicensePolicy selfHostedLimitsLicensePolicy,
            SelfHostedTenantLimitPolicy selfHostedTenantLimitPolicy)
        {
            this.selfHostedLimitsLicensePolicy = selfHostedLimitsLicensePolicy;
            this.selfHostedTenantLimitPolicy = selfHostedTenantLimitPolicy;

            selfHostedMaintenancePeriodPolicy = new SelfHostedMaintenancePeriodPolicy(clock, softwareDetails);
            selfHostedSubscriptionExpiryPolicy = new SelfHostedSubscriptionExpiryPolicy(clock);
            selfHostedStarterExpiryPolicy = new SelfHostedStarterExpiryPolicy(clock);
            licenseFeaturesLicensePolicy = new LicenseFeaturesLicensePolicyWrapper(licensingFeaturePolicies);
        }

        public LicenseCheckResult Check(LicenseKey licenseKey)
        {
            // A new builder per call means no findings carry over from one check to the next; each
            // policy adds to it before Build produces the result.
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            selfHostedMaintenancePeriodPolicy.Apply(builder);
            selfHostedSubscriptionExpiryPolicy.Apply(builder);
            selfHostedStarterExpiryPolicy.Apply(builder);
            selfHostedLimitsLicensePolicy.Apply(builder);
            // Features are applied last, after the expiry and limit policies have already written
            // to the same builder.
            licenseFeaturesLicensePolicy.Apply(builder);
            return builder.Build();
        }

        public OctopusRelease[] RemoveNonCompliantReleases(LicenseKey licenseKey, OctopusRelease[] candidateReleases)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            // The builder is used only to obtain the corrected key; no policy is applied to it
            // before the releases are filtered.
            return selfHostedMaintenancePeriodPolicy.RemoveNonCompliantReleases(builder.EffectiveLicenseKey, candidateReleases);
        }

        public bool CanSafelyAddNodes(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            // Each CanSafely method repeats the same two steps: build a corrected builder, then
            // forward to one policy and return its answer.
            return selfHostedLimitsLicensePolicy.CanSafelyAddNodes(builder, count);
        }

        public bool CanSafelyAddUser(LicenseKey licenseKey, User newUserToAdd)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyAddUser(builder, newUserToAdd);
        }

        public bool CanSafelyAddProjects(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyAddProjects(builder, count);
        }

        public bool CanSafelyEnableProject(LicenseKey licenseKey)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyEnableProject(builder);
        }

        public bool CanSafelyAddTargets(LicenseKey licenseKey, DeploymentTargetType targetType, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyAddTargets(builder, targetType, count);
        }
        public bool CanSafelyEnableTarget(LicenseKey licenseKey)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyEnableTarget(builder);
        }
        public bool CanSafelyAddWorkers(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyAddWorkers(builder, count);
        }

        public bool CanSafelyAddSpaces(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelyAddSpaces(builder, count);
        }

        public bool CanSafelyAddTenants(LicenseKey licenseKey, int count)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            // Tenant checks go to the separate tenant policy rather than to the limits policy used
            // for every other resource.
            return selfHostedTenantLimitPolicy.CanSafelyAddTenants(builder, count);
        }
        public bool CanSafelyEnableTenant(LicenseKey licenseKey)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            // Only the tenant limit of the corrected key is passed on.
            return selfHostedTenantLimitPolicy.CanSafelyEnableTenant(builder.EffectiveLicenseKey.TenantLimit);
        }

        public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseKey licenseKey, ReleaseRetentionPolicy retentionPolicy)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelySetReleaseRetentionPolicy(builder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseKey licenseKey, SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelySetDefaultReleaseRetentionPolicy(builder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseKey licenseKey, int? retentionPeriod)
        {
            var builder = GetLicenseCheckResultBuilder(licenseKey);
            return selfHostedLimitsLicensePolicy.CanSafelySetPackageRetentionPolicy(builder, retentionPeriod);
        }

        /// <summary>
        /// CanUseFeature, HasFeature and GetFeatureState read the key as passed, without the
        /// correction applied in GetLicenseCheckResultBuilder.
        /// </summary>
        public bool CanUseFeature<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            // The GetFeature check short-circuits, so the wrapper is consulted only when the key
            // carries the feature; the wrapper then repeats that lookup itself.
            return licenseKey.GetFeature<T>() != null && licenseFeaturesLicensePolicy.CanUseFeature<T>(licenseKey);
        }

        public bool HasFeature<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            return licenseKey.GetFeature<T>() != null;
        }

        public LicenseFeatureState GetFeatureState<T>(LicenseKey licenseKey) where T : ILicenseFeature
        {
            return licenseFeaturesLicensePolicy.GetFeatureState<T>(licenseKey);
        }

        public bool IsTelemetryEnforced(LicenseKey licenseKey)
        {
            return licenseKey.IsTelemetryEnforced;
        }

        protected LicenseCheckResultBuilder GetLicenseCheckResultBuilder(LicenseKey licenseKey)
        {
            // A null key throws instead of being treated as empty, so every path reaching the
            // policies below has a real key object.
            if (licenseKey == null)
            {
                throw new ArgumentNullException(nameof(licenseKey), "Please use LicenseKey.Empty instead of null.");
            }

            var builder = new LicenseCheckResultBuilder(licenseKey);
            // Runs before the builder is returned, so every caller already sees the corrected key
            // in EffectiveLicenseKey.
            selfHostedEmptyLicenseMeansInitialisationLicensePolicy.Apply(builder);
            return builder;
        }
    }
}
