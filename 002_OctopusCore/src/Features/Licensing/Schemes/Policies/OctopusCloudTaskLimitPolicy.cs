/*
 * Reports task usage against the task limit in the effective license key as a single info entry
 * for the core feature.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class OctopusCloudTaskLimitPolicy : ILicensingPolicy
    {
        private readonly ITaskLimitUsageCalculator taskLimitUsageCalculator;

        public OctopusCloudTaskLimitPolicy(ITaskLimitUsageCalculator taskLimitUsageCalculator)
        {
            this.taskLimitUsageCalculator = taskLimitUsageCalculator;
        }

        public void Apply(LicenseCheckResultBuilder resultBuilder)
        {
            var taskLimit = resultBuilder.EffectiveLicenseKey.TaskLimit;
            var usage = taskLimitUsageCalculator.GetUsage();

            // No limit status is checked, so this policy never warns, blocks or treats an
            // unlimited limit specially. Usage comes from the calculator with no arguments.
            resultBuilder.AddLimitInfo(
                LicenseKey.CoreLicenseFeatureId,
                taskLimit,
                usage,
                $"Your subscription allows {taskLimit.LicenseLimitDescription} {"task".Plural(taskLimit.LicensedLimit)}. You currently have {usage} {"task".Plural(usage)}.");
        }
    }
}
