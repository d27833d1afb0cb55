/*
 * Contract for a named calculator that derives a limit warning status from a license key.
 */
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning;

public interface ILicenseUsageWarningCalculator
{
    string Name { get; }
    LimitWarningStatus GetLimitWarning(LicenseKey licenseKey);
}
