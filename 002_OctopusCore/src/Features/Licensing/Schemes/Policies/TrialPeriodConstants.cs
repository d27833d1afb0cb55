/*
 * Holds the trial notice period as a number of days, seven.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public static class TrialPeriodConstants
{
    public const int NoticePeriodInDays = 7;
}
