/*
 * Five levels of usage against a license limit, from under the limit to exceeding it.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public enum LimitStatus
    {
        UnderLimit,
        AlmostAtLimit,
        AtLimit,
        InOverrun,
        ExceedingLimit
    }
}
