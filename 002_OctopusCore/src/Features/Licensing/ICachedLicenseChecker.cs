/*
 * License checking with a cached result, which Invalidate clears.
 */
namespace Octopus.Core.Features.Licensing
{
    public interface ICachedLicenseChecker
    {
        LicenseCheckResult CheckCurrentLicense();
        LicenseKeys.LicenseKey.PermissionsMode GetPermissionsMode();
        void Invalidate();
    }
}
