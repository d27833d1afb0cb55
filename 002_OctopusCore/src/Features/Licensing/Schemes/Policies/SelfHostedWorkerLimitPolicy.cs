/*
 * Checks the active worker count from the database against a worker limit derived from the
 * effective license key, and records a message on the result builder. GetEffectiveWorkerLimit
 * chooses that limit in order: an empty limit for an empty key, then the key's own value when it
 * carries one, then one worker for self-hosted Enterprise v3 keys, and otherwise unlimited. Apply
 * turns the limit status into an error, warning, notice or info entry. CanSafelyAddWorkers counts
 * again with the proposed workers included.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SelfHostedWorkerLimitPolicy : ILicensingPolicy
    {
        /// <summary>
        /// Handed to WorkerLimitUsageCalculator each time a count is needed.
        /// </summary>
        readonly IRawSqlQueryExecutor queryExecutor;

        public SelfHostedWorkerLimitPolicy(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            // The limit is derived rather than read straight from the key, because a key may carry
            // no worker limit.
            var workerLimit = GetEffectiveWorkerLimit(resultBuilder.EffectiveLicenseKey);

            // Counted afresh on each call, with no extra workers added.
            var usage = WorkerLimitUsageCalculator.GetUsage(queryExecutor);
            var status = workerLimit.GetLimitStatus(usage);
            switch (status)
            {
                case LimitStatus.ExceedingLimit:
                    // Only the exceeding case prevents activities. The overrun case below uses a
                    // warning and says the block will come soon.
                    resultBuilder.AddLimitErrorAndPreventActivities(
                        LicenseKey.CoreLicenseFeatureId,
                        workerLimit,
                        usage,
                        $"Your license allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)} which exceeds your license, and you will be prevented from performing key activities, like creating and deploying releases. Please upgrade your license. In the meantime you can temporarily disable some workers to get back up and running again.");
                    break;
                case LimitStatus.InOverrun:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        workerLimit,
                        usage,
                        $"Your license allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)} which exceeds your license, and you will soon be prevented from performing key activities, like creating and deploying releases. Please upgrade your license. In the meantime you can temporarily disable some workers to get back up and running again.");
                    break;
                // At the limit the message warns that one more worker would cross it, without
                // giving the current count.
                case LimitStatus.AtLimit:
                    resultBuilder.AddLimitWarning(
                        LicenseKey.CoreLicenseFeatureId,
                        workerLimit,
                        usage,
                        $"You have reached the limit of your license which allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. If you add another worker you will exceed this limit you will be prevented from performing key activities, like creating and deploying releases.");
                    break;
                case LimitStatus.AlmostAtLimit:
                    resultBuilder.AddLimitNotice(
                        LicenseKey.CoreLicenseFeatureId,
                        workerLimit,
                        usage,
                        $"You are getting close to the limit of your license which allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)}. Once you exceed this limit you will be prevented from performing key activities, like creating and deploying releases.");
                    break;
                // An info entry is recorded even when usage is well under the limit.
                case LimitStatus.UnderLimit:
                    resultBuilder.AddLimitInfo(
                        LicenseKey.CoreLicenseFeatureId,
                        workerLimit,
                        usage,
                        $"Your license allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)}.");
                    break;
            }
        }

        /// <summary>
        /// Public and static so other code can derive the same limit from any key. The empty check
        /// comes first, so no other check runs for an empty key.
        /// </summary>
        public static WorkersLicenseLimit GetEffectiveWorkerLimit(LicenseKey licenseKey)
        {
            if (licenseKey.IsEmpty())
            {
                return WorkersLicenseLimit.Empty;
            }

            // A value present in the key takes precedence over the product-based defaults below.
            if (licenseKey.WorkerLimit.HasRawValueFromLicense)
                return licenseKey.WorkerLimit;

            // This is the v3 on-prem license, which doesn't have a worker limit in the license.
            if (licenseKey.Is(LicenseKey.ProductBestGuess.SelfHostedEnterpriseV3))
                return WorkersLicenseLimit.One;

            // Before the v3 licensing changes we didn't include a worker limit in the licence, treat it as unlimited for SelfHosted.
            return WorkersLicenseLimit.Unlimited;
        }

        /// <summary>
        /// Tests current active workers plus numberOfWorkersToAdd. For example, 4 active and 1 to
        /// add gives a usage of 5, which goes to IsExceedingEffectiveLimit.
        /// </summary>
        public bool CanSafelyAddWorkers(LicenseCheckResultBuilder resultBuilder, int numberOfWorkersToAdd)
        {
            var workerLimit = GetEffectiveWorkerLimit(resultBuilder.EffectiveLicenseKey);

            // Covers the unlimited fallback for older keys, which returns true without querying.
            if (workerLimit == null || workerLimit.IsUnlimited)
                return true;

            var usage = WorkerLimitUsageCalculator.GetUsage(queryExecutor, numberOfWorkersToAdd);
            return !workerLimit.IsExceedingEffectiveLimit(usage);
        }
    }
}
