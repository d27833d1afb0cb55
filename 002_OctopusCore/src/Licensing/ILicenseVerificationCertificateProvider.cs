/*
 * Supplies an X509Certificate2 for use when verifying license signatures.
 */
using System.Security.Cryptography.X509Certificates;

namespace Octopus.Core.Licensing
{
    public interface ILicenseVerificationCertificateProvider
    {
        X509Certificate2 GetCertificate();
    }
}
