/*
 * Decides whether one more tenant can be enabled. When disabled tenants are not counted, the
 * tenant being enabled is added to usage; when they are counted, it is already included.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public static class TenantLimitPolicy
{
    public static bool CanSafelyEnableTenant(TenantLicenseLimit tenantLimit, TenantUsageLimitCalculator tenantUsageLimitCalculator)
    {
        var modelledUsage = tenantUsageLimitCalculator.GetUsage(tenantLimit.CountDisabled);
        if (!tenantLimit.CountDisabled)
        {
            modelledUsage++;
        }

        return !tenantLimit.IsExceedingEffectiveLimit(modelledUsage);
    }
}
