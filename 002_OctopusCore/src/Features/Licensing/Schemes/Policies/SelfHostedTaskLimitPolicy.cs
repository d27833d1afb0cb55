/*
 * Reports task usage against the licence's task limit, as information only.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class SelfHostedTaskLimitPolicy : ILicensingPolicy
{
    readonly ITaskLimitUsageCalculator taskLimitUsageCalculator;

    public SelfHostedTaskLimitPolicy(ITaskLimitUsageCalculator taskLimitUsageCalculator)
    {
        this.taskLimitUsageCalculator = taskLimitUsageCalculator;
    }

    public void Apply(LicenseCheckResultBuilder resultBuilder)
    {
        var limit = resultBuilder.EffectiveLicenseKey.TaskLimit;
        var usage = taskLimitUsageCalculator.GetUsage();

        // Whatever the usage, only limit info is added. No warning is raised and activities are
        // never prevented here.
        resultBuilder.AddLimitInfo(LicenseKey.CoreLicenseFeatureId, limit, usage, $"Your license allows {limit.LicenseLimitDescription} {"task".Plural(limit.LicensedLimit)}. You currently have {usage} {"task".Plural(usage)}.");
    }
}
