/*
 * Measures license usage for compliance from stored data, or for compatibility with a candidate
 * release.
 */
using Nevermore;

namespace CalvaDor.Licensing
{
    public interface ILicenseUsageProvider
    {
        LicenseUsage ForCompliance(IRelationalTransaction transaction);
        LicenseUsage ForCompatibility(OctopusRelease candidate = null);
    }
}
