/*
 * Reads, sets and deletes the stored license key. When the try-get returns true the key is
 * non-null; when it returns false the error message is non-null.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Features.Licensing
{
    public interface ILicenseRepository
    {
        bool IsReadyForLicensing();
        bool TryGetCurrentLicenseKey([NotNullWhen(true)] out LicenseKey? licenseKey, [NotNullWhen(false)] out string? errorMessage);
        void SetLicense(LicenseKey licenseKey);
        void DeleteConfiguredLicense();
    }
}
