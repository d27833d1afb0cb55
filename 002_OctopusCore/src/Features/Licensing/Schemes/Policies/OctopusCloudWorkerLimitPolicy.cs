/*
 * Checks worker usage against the worker limit from the effective license key and reports it on
 * the result builder, or answers whether extra workers fit. Counting is done by the static
 * WorkerLimitUsageCalculator over the injected raw SQL executor, which is given the number of
 * workers about to be added. GetEffectiveWorkerLimit sets the limit for both paths. An empty key
 * gives the Empty limit, a key whose worker limit has no value from the license gives Unlimited,
 * and any other key gives its own limit.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class OctopusCloudWorkerLimitPolicy : ILicensingPolicy
{
    private readonly IRawSqlQueryExecutor queryExecutor;

    public OctopusCloudWorkerLimitPolicy(IRawSqlQueryExecutor queryExecutor)
    {
        this.queryExecutor = queryExecutor;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var workerLimit = GetEffectiveWorkerLimit(resultBuilder.EffectiveLicenseKey);
        // Zero prospective workers gives the current count, which the unlimited info message also
        // reports.
        var usage = WorkerLimitUsageCalculator.GetUsage(queryExecutor, 0);

        if (workerLimit.IsUnlimited)
        {
            resultBuilder.AddLimitInfo(
                LicenseKey.CoreLicenseFeatureId,
                workerLimit,
                usage,
                $"Your Octopus Cloud subscription allows unlimited workers.");
            // Returning here keeps unlimited limits, including keys with no raw worker value, away
            // from GetLimitStatus.
            return;
        }

        // Only ExceedingLimit blocks key activities; InOverrun, AtLimit, AlmostAtLimit and
        // UnderLimit add a warning, a warning, a notice and info.
        switch (workerLimit.GetLimitStatus(usage))
        {
            case LimitStatus.ExceedingLimit:
                resultBuilder.AddLimitErrorAndPreventActivities(
                    LicenseKey.CoreLicenseFeatureId,
                    workerLimit,
                    usage,
                    $"Your Octopus Cloud subscription allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)} and you will be prevented from performing key activities, like creating and deploying releases. {OctopusCloudLimitsLicensePolicy.MoreInformationMessage}"
                );
                break;
            case LimitStatus.InOverrun:
                resultBuilder.AddLimitWarning(
                    LicenseKey.CoreLicenseFeatureId,
                    workerLimit,
                    usage,
                    $"Your Octopus Cloud subscription allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)} and you will soon be prevented from performing key activities, like creating and deploying releases. {OctopusCloudLimitsLicensePolicy.MoreInformationMessage}");
                break;
            case LimitStatus.AtLimit:
                resultBuilder.AddLimitWarning(
                    LicenseKey.CoreLicenseFeatureId,
                    workerLimit,
                    usage,
                    $"Your Octopus Cloud subscription allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. If you add another worker you will exceed this limit and you will be prevented from performing key activities, like creating and deploying releases. {OctopusCloudLimitsLicensePolicy.MoreInformationMessage}");
                break;
            case LimitStatus.AlmostAtLimit:
                resultBuilder.AddLimitNotice(
                    LicenseKey.CoreLicenseFeatureId,
                    workerLimit,
                    usage,
                    $"Your Octopus Cloud subscription allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)}. Once you exceed this limit you will be prevented from performing key activities, like creating and deploying releases. {OctopusCloudLimitsLicensePolicy.MoreInformationMessage}");
                break;
            case LimitStatus.UnderLimit:
                resultBuilder.AddLimitInfo(
                    LicenseKey.CoreLicenseFeatureId,
                    workerLimit,
                    usage,
                    $"Your Octopus Cloud subscription allows {workerLimit.LicenseLimitDescription} active {"worker".Plural(workerLimit.LicensedLimit)}. You currently have {usage} active {"worker".Plural(usage)}.");
                break;
        }
    }

    /// <summary>
    /// Public and static, so the worker limit can be resolved without an instance. The empty-key
    /// test comes first, so an empty key yields Empty and its WorkerLimit is never consulted.
    /// </summary>
    public static WorkersLicenseLimit GetEffectiveWorkerLimit(LicenseKey licenseKey)
    {
        if (licenseKey.IsEmpty())
        {
            return WorkersLicenseLimit.Empty;
        }

        // A worker limit that did not come from the license is treated as Unlimited, so a key with
        // no worker terms never blocks workers.
        if (!licenseKey.WorkerLimit.HasRawValueFromLicense)
        {
            return WorkersLicenseLimit.Unlimited;
        }

        return licenseKey.WorkerLimit;
    }

    public bool CanSafelyAddWorkers(LicenseCheckResultBuilder resultBuilder, int numberOfWorkersToAdd)
    {
        var workerLimit = GetEffectiveWorkerLimit(resultBuilder.EffectiveLicenseKey);

        // Unlimited, including the no-raw-value case, allows the addition without querying usage.
        if (workerLimit == null || workerLimit.IsUnlimited)
        {
            return true;
        }

        // numberOfWorkersToAdd is passed to the calculator, so the effective limit is compared
        // against the projected count.
        var usage = WorkerLimitUsageCalculator.GetUsage(queryExecutor, numberOfWorkersToAdd);
        return !workerLimit.IsExceedingEffectiveLimit(usage);
    }
}
