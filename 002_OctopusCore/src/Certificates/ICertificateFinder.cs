/*
 * Loads an X.509 certificate by thumbprint from a named store and location, with a date validation
 * option.
 */
using System.Security.Cryptography.X509Certificates;

namespace Octopus.Core.Certificates
{
    public interface ICertificateFinder
    {
        X509Certificate2 LoadCertificateByThumbprint(string thumbprint, string storeName, StoreLocation storeLocation, CertificateValidation validationOption);
    }
}
