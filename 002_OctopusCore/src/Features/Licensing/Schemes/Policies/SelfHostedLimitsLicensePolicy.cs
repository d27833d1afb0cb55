/*
 * Gathers all self-hosted usage limit checks behind one licensing policy. The constructor builds
 * the node, project, user, target, worker, space and retention policies from the shared query
 * executor, clock and usage calculators. The task and tenant policies are taken ready made. Apply
 * runs all nine against the same result builder in a fixed order, each adding its own messages.
 * The CanSafely methods forward a planned change to the one sub-policy that owns that limit.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Serialization;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedLimitsLicensePolicy : ILicensingPolicy
    {
        readonly SelfHostedNodeLimitPolicy selfHostedNodeLimitPolicy;
        readonly ProjectLimitPolicy projectLimitPolicy;
        readonly SelfHostedUserLimitPolicy selfHostedUserLimitPolicy;
        readonly SelfHostedTargetLimitPolicy selfHostedTargetLimitPolicy;
        readonly SelfHostedWorkerLimitPolicy selfHostedWorkerLimitPolicy;
        readonly SelfHostedSpaceLimitPolicy selfHostedSpaceLimitPolicy;
        readonly SelfHostedTaskLimitPolicy selfHostedTaskLimitPolicy;
        readonly SelfHostedTenantLimitPolicy selfHostedTenantLimitPolicy;
        readonly SelfHostedRetentionLimitPolicy selfHostedRetentionLimitPolicy;

        /// <summary>
        /// Seven sub-policies are created here and share the one query executor, while the task and
        /// tenant policies arrive already constructed.
        /// </summary>
        public SelfHostedLimitsLicensePolicy(
            IRawSqlQueryExecutor queryExecutor,
            IClock clock,
            SelfHostedUserUsageCalculator selfHostedUserUsageCalculator,
            SelfHostedTaskLimitPolicy selfHostedTaskLimitPolicy,
            TargetLimitUsageCalculator targetLimitUsageCalculator,
            SelfHostedTenantLimitPolicy selfHostedTenantLimitPolicy
            )
        {
            this.selfHostedTaskLimitPolicy = selfHostedTaskLimitPolicy;
            this.selfHostedTenantLimitPolicy = selfHostedTenantLimitPolicy;
            selfHostedNodeLimitPolicy = new SelfHostedNodeLimitPolicy(queryExecutor, clock);
            projectLimitPolicy = new ProjectLimitPolicy(queryExecutor);
            selfHostedUserLimitPolicy = new SelfHostedUserLimitPolicy(selfHostedUserUsageCalculator);
            selfHostedTargetLimitPolicy = new SelfHostedTargetLimitPolicy(targetLimitUsageCalculator);
            selfHostedWorkerLimitPolicy = new SelfHostedWorkerLimitPolicy(queryExecutor);
            selfHostedSpaceLimitPolicy = new SelfHostedSpaceLimitPolicy(queryExecutor);
            selfHostedRetentionLimitPolicy = new SelfHostedRetentionLimitPolicy(queryExecutor);
        }

        /// <summary>
        /// Every sub-policy runs on each call, and no check is skipped because of another's
        /// outcome, so messages from all limits accumulate in the one builder.
        /// </summary>
        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            selfHostedNodeLimitPolicy.Apply(resultBuilder);
            projectLimitPolicy.Apply(resultBuilder);
            selfHostedUserLimitPolicy.Apply(resultBuilder);
            selfHostedTargetLimitPolicy.Apply(resultBuilder);
            selfHostedWorkerLimitPolicy.Apply(resultBuilder);
            selfHostedSpaceLimitPolicy.Apply(resultBuilder);
            selfHostedTenantLimitPolicy.Apply(resultBuilder);
            selfHostedTaskLimitPolicy.Apply(resultBuilder);
            selfHostedRetentionLimitPolicy.Apply(resultBuilder);
        }

        public bool CanSafelyAddNodes(LicenseCheckResultBuilder resultBuilder, int numberOfNodesToAdd)
        {
            return selfHostedNodeLimitPolicy.CanSafelyAddNodes(resultBuilder, numberOfNodesToAdd);
        }

        public bool CanSafelyAddProjects(LicenseCheckResultBuilder resultBuilder, int numberOfProjectsToAdd)
        {
            return projectLimitPolicy.CanSafelyAddProjects(resultBuilder, numberOfProjectsToAdd);
        }

        /// <summary>
        /// Passes only the effective key's project limit, which the project policy checks for null
        /// or unlimited before counting.
        /// </summary>
        public bool CanSafelyEnableProject(LicenseCheckResultBuilder resultBuilder)
        {
            return projectLimitPolicy.CanSafelyEnableProject(resultBuilder.EffectiveLicenseKey.ProjectLimit);
        }

        public bool CanSafelyAddUser(LicenseCheckResultBuilder resultBuilder, User newUsersToAdd)
        {
            return selfHostedUserLimitPolicy.CanSafelyAddUser(resultBuilder, newUsersToAdd);
        }

        public bool CanSafelyAddTargets(LicenseCheckResultBuilder resultBuilder, DeploymentTargetType targetType, int numberOfTargetsToAdd)
        {
            return selfHostedTargetLimitPolicy.CanSafelyAddTargets(resultBuilder, targetType, numberOfTargetsToAdd);
        }
        
        /// <summary>
        /// Likewise hands over only the effective key's target limit rather than the whole builder.
        /// </summary>
        public bool CanSafelyEnableTarget(LicenseCheckResultBuilder builder) => selfHostedTargetLimitPolicy.CanSafelyEnableTarget(builder.EffectiveLicenseKey.TargetLimit);

        public bool CanSafelyAddWorkers(LicenseCheckResultBuilder resultBuilder, int numberOfWorkersToAdd)
        {
            return selfHostedWorkerLimitPolicy.CanSafelyAddWorkers(resultBuilder, numberOfWorkersToAdd);
        }

        public bool CanSafelyAddSpaces(LicenseCheckResultBuilder resultBuilder, int numberOfSpacesToAdd)
        {
            return selfHostedSpaceLimitPolicy.CanSafelyAddSpaces(resultBuilder, numberOfSpacesToAdd);
        }

        /// <summary>
        /// The three retention checks return a validation result rather than a yes or no, and the
        /// retention policy answers all three.
        /// </summary>
        public LicenseValidationResult CanSafelySetReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder, ReleaseRetentionPolicy retentionPolicy)
        {
            return selfHostedRetentionLimitPolicy.CanSafelySetReleaseRetentionPolicy(resultBuilder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetDefaultReleaseRetentionPolicy(LicenseCheckResultBuilder resultBuilder, SpaceDefaultLifecycleReleaseRetentionPolicy retentionPolicy)
        {
            return selfHostedRetentionLimitPolicy.CanSafelySetDefaultReleaseRetentionPolicy(resultBuilder, retentionPolicy);
        }

        public LicenseValidationResult CanSafelySetPackageRetentionPolicy(LicenseCheckResultBuilder resultBuilder, int? retentionPeriod)
        {
           return selfHostedRetentionLimitPolicy.CanSafelySetPackageRetentionPolicy(resultBuilder, retentionPeriod);
        }
    }
}
