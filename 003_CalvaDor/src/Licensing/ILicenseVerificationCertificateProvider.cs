/*
 * Supplies the X.509 certificate used to verify license signatures.
 */
using System.Security.Cryptography.X509Certificates;

namespace CalvaDor.Licensing
{
    public interface ILicenseVerificationCertificateProvider
    {
        X509Certificate2 GetCertificate();
    }
}
