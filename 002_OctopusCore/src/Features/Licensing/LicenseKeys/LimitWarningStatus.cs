/*
 * Stages of usage approaching a limit: three warnings, then at limit.
 */
namespace Octopus.Core.Features.Licensing.LicenseKeys;

public enum LimitWarningStatus
{
    UnderLimit,
    FirstWarning,
    SecondWarning,
    ThirdWarning,
    AtLimit
}
