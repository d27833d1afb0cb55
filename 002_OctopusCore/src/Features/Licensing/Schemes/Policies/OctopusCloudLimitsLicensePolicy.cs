/*
 * Enforces the subscription limits of a cloud-hosted installation by combining one sub-policy per
 * kind of resource. OctopusCloudLimitsLicensePolicy builds most sub-policies itself from the query
 * executor and usage calculators and receives the task and tenant policies ready-made. In Apply it
 * lets each sub-policy write its messages into the shared LicenseCheckResultBuilder. Its CanSafely
 * methods forward to the matching sub-policy, so a planned change can be checked before it is
 * made. The retention and space sub-policies read their limits from the builder's effective key
 * and query current usage through the executor.
 */
using System.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Shared.Links;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class OctopusCloudLimitsLicensePolicy : ILicensingPolicy
    {
        public static readonly string MoreInformationMessage = "Please visit " + OctoLink.Create("OctopusCloudAccount") +
            " for more information.";

        /// <summary>
        /// Starts in lower case because the space messages embed it mid-sentence, as in "or visit
        /// ... to modify your subscription".
        /// </summary>
        public static readonly string VisitControlCenterMessage = "visit " + OctoLink.Create("ControlCenter");

        readonly OctopusCloudUserLimitPolicy octopusCloudUserLimitPolicy;
        readonly OctopusCloudTargetLimitPolicy octopusCloudTargetLimitPolicy;
        readonly OctopusCloudWorkerLimitPolicy octopusCloudWorkerLimitPolicy;
        readonly OctopusCloudSpaceLimitPolicy octopusCloudSpaceLimitPolicy;
        readonly OctopusCloudTaskLimitPolicy octopusCloudTaskLimitPolicy;
        readonly OctopusCloudTenantLimitPolicy octopusCloudTenantLimitPolicy;
        readonly OctopusCloudRetentionLimitPolicy octopusCloudRetentionLimitPolicy;
        readonly ProjectLimitPolicy projectLimitPolicy;

        /// <summary>
        /// Only the task and tenant policies arrive ready-made. The worker, space, retention and
        /// project policies are built here around the same query executor, and the user and target
        /// policies around their usage calculators.
        /// </summary>
        public OctopusCloudLimitsLicensePolicy(
            IRawSqlQueryExecutor queryExecutor,
            OctopusCloudUserUsageCalculator octopusCloudUserUsageCalculator,
            OctopusCloudTaskLimitPolicy octopusCloudTaskLimitPolicy,
            TargetLimitUsageCalculator targetLimitUsageCalculator,
            OctopusCloudTenantLimitPolicy octopusCloudTenantLimitPolicy)
        {
            this.octopusCloudTaskLimitPolicy = octopusCloudTaskLimitPolicy;
            this.octopusCloudTenantLimitPolicy = octopusCloudTenantLimitPolicy;

            octopusCloudUserLimitPolicy = new OctopusCloudUserLimitPolicy(octopusCloudUserUsageCalculator);
            octopusCloudTargetLimitPolicy = new OctopusCloudTargetLimitPolicy(targetLimitUsageCalculator);
            octopusCloudWorkerLimitPolicy = new OctopusCloudWorkerLimitPolicy(queryExecutor);
            octopusCloudSpaceLimitPolicy = new OctopusCloudSpaceLimitPolicy(queryExecutor);
            octopusCloudRetentionLimitPolicy = new OctopusCloudRetentionLimitPolicy(queryExecutor);
            projectLimitPolicy = new ProjectLimitPolicy(queryExecutor);
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            octopusCloudUserLimitPolicy.Apply(resultBuilder);
            octopusCloudTargetLimitPolicy.Apply(resultBuilder);
            // The project limit is applied only when the effective key reports IsPtm; every other
            // sub-policy runs for every key.
            if (resultBuilder.EffectiveLicenseKey.IsPtm())
            {
                projectLimitPolicy.Apply(resultBuilder);
            }
            octopusCloudWorkerLimitPolicy.Apply(resultBuilder);
            octopusCloudSpaceLimitPolicy.Apply(resultBuilder);
            octopusCloudTenantLimitPolicy.Apply(resultBuilder);
            octopusCloudTaskLimitPolicy.Apply(resultBuilder);
            octopusCloudRetentionLimitPolicy.Apply(resultBuilder);
        }

        /// <summary>
        /// Each CanSafely method forwards to exactly one sub-policy and returns its answer
        /// unchanged.
        /// </summary>
        public bool CanSafelyAddUser(LicenseCheckResultBuilder resultBuilder, User newUserToAdd)
        {
            return octopusCloudUserLimitPolicy.CanSafelyAddUser(resultBuilder, newUserToAdd);
        }

        public bool CanSafelyAddProjects(LicenseCheckResultBuilder resultBuilder, int numberOfProjectsToAdd)
        {
            return projectLimitPolicy.CanSafelyAddProjects(resultBuilder, numberOfProjectsToAdd);
        }

        public bool CanSafelyEnableProject(LicenseCheckResultBuilder resultBuilder)
        {
            // The enable checks pass only the relevant limit from the effective key, so the
            // sub-policy decides from that limit alone and never sees the builder.
            return projectLimitPolicy.CanSafelyEnableProject(resultBuilder.EffectiveLicenseKey.ProjectLimit);
        }

        public bool CanSafelyAddTargets(LicenseCheckResultBuilder resultBuilder, DeploymentTargetType targetType, int numberOfTargetsToAdd)
        {
            return octopusCloudTargetLimitPolicy.CanSafelyAddTargets(resultBuilder, targetType, numberOfTargetsToAdd);
        }
        public bool CanSafelyEnableTarget(LicenseCheckResultBuilder builder)
        {
            return octopusCloudTargetLimitPolicy.CanSafelyEnableTarget(builder.EffectiveLicenseKey.TargetLimit);
        }

        public bool CanSafelyAddWorkers(LicenseCheckResultBuilder resultBuilder, int numberOfWorkersToAdd)
        {
            return octopusCloudWorkerLimitPolicy.CanSafelyAddWorkers(resultBuilder, numberOfWorkersToAdd);
        }

        public bool CanSafelyAddSpaces(LicenseCheckResultBuilder resultBuilder, int numberOfSpacesToAdd)
        {
            return octopusCloudSpaceLimitPolicy.CanSafelyAddSpaces(resultBuilder, numberOfSpacesToAdd);
        }

        public bool CanSafelyAddTenants(LicenseCheckResultBuilder resultBuilder, int numberOfTenantsToAdd)
        {
            return octopusCloudTenantLimitPolicy.CanSafelyAddTenants(resultBuilder, numberOfTenantsToAdd);
        }
        public bool CanSafelyEnableTenant(LicenseCheckResultBuilder builder)
        {
            return octopusCloudTenantLimitPolicy.CanSafelyEnableTenant(builder.EffectiveLicenseKey.TenantLimit);
        }

        public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder, ReleaseRetentionPolicy retentionPolicy)
        {
            return octopusCloudRetentionLimitPolicy.CanSafelySetReleaseRetentionPolicy(resultBuilder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder, SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
        {
            return octopusCloudRetentionLimitPolicy.CanSafelySetDefaultReleaseRetentionPolicy(resultBuilder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseCheckResultBuilder resultBuilder, int? retentionPeriod)
        {
            return octopusCloudRetentionLimitPolicy.CanSafelySetPackageRetentionPolicy(resultBuilder, retentionPeriod);
        }
    }

    /// <summary>
    /// Blocks key activities when stored retention policies exceed the limit in the effective key,
    /// and validates a single policy value before it is saved.
    /// </summary>
    class OctopusCloudRetentionLimitPolicy : ILicensingPolicy
    {
        readonly IRawSqlQueryExecutor queryExecutor;

        public OctopusCloudRetentionLimitPolicy(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var limit = resultBuilder.EffectiveLicenseKey.RetentionLimit;

            // Only a yes/no answer comes back for the stored policies, so no usage count exists
            // and zero is passed as the usage below.
            var hasNonCompliantRetentionPolicies = RetentionUsageLimitCalculator.HasNonCompliantRetentionPolicies(queryExecutor, limit);

            if (hasNonCompliantRetentionPolicies)
            {
                var message = $"Your Octopus Cloud subscription allows maximum retention policies of {limit.LicensedLimit} days. You currently have retention policies that exceed this limit and have been prevented from performing key activities, like creating and deploying releases.";
                // Recorded against the core license feature Id rather than a retention-specific
                // one, and marked as preventing activities rather than as a warning.
                resultBuilder.AddLimitErrorAndPreventActivities(LicenseKey.CoreLicenseFeatureId,
                    limit,
                    0,
                    message);
            }
        }

        public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder,
            ReleaseRetentionPolicy retentionPolicy)
        {
            return ValidateRetentionPolicy(resultBuilder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder,
            SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
        {
            return ValidateRetentionPolicy(resultBuilder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseCheckResultBuilder resultBuilder, int? retentionPeriod)
        {
            return ValidateRetentionPolicy(resultBuilder, retentionPeriod);
        }

        /// <summary>
        /// Shared by all three entry points: a release policy, a space default release policy or a
        /// nullable package period all go to RetentionUsageLimitCalculator.IsNonCompliant with the
        /// flag argument fixed to true. A compliant value yields LicenseValidationResult.Valid.
        /// </summary>
        LicenseValidationResult ValidateRetentionPolicy<T>(LicenseCheckResultBuilder resultBuilder, T retentionPolicy)
        {
            var limit = resultBuilder.EffectiveLicenseKey.RetentionLimit;
            var isNonCompliant = RetentionUsageLimitCalculator.IsNonCompliant(retentionPolicy, limit, true);
            if (isNonCompliant)
            {
                return Invalid(limit);
            }
            return LicenseValidationResult.Valid;
        }

        /// <summary>
        /// Uses LicenseLimitDescription rather than the raw LicensedLimit number that the message
        /// in Apply shows.
        /// </summary>
        LicenseValidationResult Invalid(RetentionLicenseLimit limit)
        {
            return LicenseValidationResult.Invalid("Your Octopus Cloud subscriptions allows maximum retention policies of " +
                limit.LicenseLimitDescription + " days.");
        }
    }

    /// <summary>
    /// Reports space usage against the effective space limit and decides whether new spaces may be
    /// created.
    /// </summary>
    public class OctopusCloudSpaceLimitPolicy : ILicensingPolicy
    {
        readonly IRawSqlQueryExecutor queryExecutor;

        public OctopusCloudSpaceLimitPolicy(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            // Zero extra spaces are passed, so this measures current usage only, whereas
            // CanSafelyAddSpaces passes the number it is about to add.
            var limit = GetEffectiveSpaceLimit(resultBuilder.EffectiveLicenseKey);
            var usage = SpaceLimitUsageCalculator.GetUsage(queryExecutor, 0);

            // Five statuses map to four severities. Exceeding adds an error that prevents
            // activities, overrun and at-limit add warnings, almost-at-limit adds a notice and
            // under-limit adds an info entry. A status not listed here adds nothing.
            switch (limit.GetLimitStatus(usage))
            {
                case LimitStatus.ExceedingLimit:
                    resultBuilder.AddLimitErrorAndPreventActivities(LicenseKey.CoreLicenseFeatureId, limit, usage,
                        $"Your subscription allows {limit.LicenseLimitDescription} {"space".Plural(limit.LicensedLimit)}. You currently have {usage} {"space".Plural(usage)}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.InOverrun:
                    resultBuilder.AddLimitWarning(LicenseKey.CoreLicenseFeatureId, limit, usage,
                        $"Your subscription allows {limit.LicenseLimitDescription} {"space".Plural(limit.LicensedLimit)}. You currently have {usage} {"space".Plural(usage)}, which exceeds your subscription limit. You are prevented from performing key activities, such as creating and deploying releases. Please reduce your usage to meet your subscription limit or {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.AtLimit:
                    resultBuilder.AddLimitWarning(LicenseKey.CoreLicenseFeatureId, limit, usage,
                        $"You've reached your subscription's {limit.LicenseLimitDescription}-space limit. To increase your space limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.AlmostAtLimit:
                    resultBuilder.AddLimitNotice(LicenseKey.CoreLicenseFeatureId, limit, usage,
                        $"You're approaching your subscription's {limit.LicenseLimitDescription}-space limit. You currently have {usage} {"space".Plural(usage)}. To increase your space limit, {OctopusCloudLimitsLicensePolicy.VisitControlCenterMessage} to modify your subscription.");
                    break;
                case LimitStatus.UnderLimit:
                    resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, limit, usage,
                        $"Your subscription allows {limit.LicenseLimitDescription} {"space".Plural(limit.LicensedLimit)}. You currently have {usage} {"space".Plural(usage)}.");
                    break;
            }
        }

        public bool CanSafelyAddSpaces(LicenseCheckResultBuilder resultBuilder, int numberOfSpacesToAdd)
        {
            var limit = GetEffectiveSpaceLimit(resultBuilder.EffectiveLicenseKey);
            // A null or unlimited limit allows the add straight away, without running the usage
            // query.
            if (limit == null || limit.IsUnlimited)
            {
                return true;
            }
            var usage = SpaceLimitUsageCalculator.GetUsage(queryExecutor, numberOfSpacesToAdd);
            // Checked against the effective limit through IsExceedingEffectiveLimit rather than
            // through GetLimitStatus, using a usage count computed with the requested spaces
            // passed to the calculator.
            return !limit.IsExceedingEffectiveLimit(usage);
        }

        /// <summary>
        /// Resolves which space limit applies. An empty key gets SpacesLicenseLimit.Empty, and a
        /// key whose space limit has no raw value from the license falls back to
        /// SpacesLicenseLimit.Three; otherwise the key's own limit is used. Apply and
        /// CanSafelyAddSpaces both go through this method, so they judge against the same limit.
        /// </summary>
        internal static SpacesLicenseLimit GetEffectiveSpaceLimit(LicenseKey licenseKey)
        {
            if (licenseKey.IsEmpty())
            {
                return SpacesLicenseLimit.Empty;
            }

            if (!licenseKey.SpaceLimit.HasRawValueFromLicense)
            {
                return SpacesLicenseLimit.Three;
            }

            return licenseKey.SpaceLimit;
        }
    }
}
