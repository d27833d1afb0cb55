/*
 * The policies that can produce license messages. The attribute marks this enum as used
 * implicitly.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Features.Licensing;

[UsedImplicitly]
public enum LicenseMessagePolicy
{
    LicensePeriodPolicy,
    AuditStreamPolicy,
    InsightsLicensePolicy,
    TimeLimitedPolicy,
    MaintenancePeriodPolicy,
    TimeLimitedTestLicensePolicy,
    CommunityEditionPolicy,
    NodeLimitPolicy
}
