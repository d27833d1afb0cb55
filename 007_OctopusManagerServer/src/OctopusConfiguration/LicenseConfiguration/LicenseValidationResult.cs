/*
 * Outcome of a single license check: three flags and optional error text.
 */
namespace Octopus.Manager.Server.OctopusConfiguration.LicenseConfiguration
{
    public record LicenseValidationResult(bool IsGarbageLicense, bool IsExpiredLicense, bool IsOldLicense, string? LicenseError);
}
