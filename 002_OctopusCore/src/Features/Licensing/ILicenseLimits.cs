/*
 * Reports the effective task and retention limits, and whether the node and cluster task limits
 * come from the license.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing
{
    public interface ILicenseLimits
    {
        TaskLicenseLimit GetEffectiveTaskLicenseLimit();
        int GetEffectiveNodeTaskLimit();
        int GetEffectiveClusterTaskLimit();
        RetentionLicenseLimit GetEffectiveRetentionLicenseLimit();
        RetentionPeriod GetEffectiveRetentionPeriod();
        bool IsNodeTaskLimitControlledByLicense();
        bool IsClusterTaskLimitControlledByLicense();
    }
}
