/*
 * Creates new X.509 certificates for a full name, either exportable or non-exportable.
 */
using System.Security.Cryptography.X509Certificates;

namespace Octopus.Core.Certificates
{
    public interface ICertificateGenerator
    {
        X509Certificate2 GenerateNew(string fullName);
        X509Certificate2 GenerateNewNonExportable(string fullName);
    }
}
