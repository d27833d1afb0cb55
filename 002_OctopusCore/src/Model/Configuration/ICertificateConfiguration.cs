/*
 * Mutable certificate settings: name, sensitive certificate data and thumbprint, plus a method
 * that swaps in a new X509Certificate2.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Configuration
{
    public interface ICertificateConfiguration
    {
        string Name { get; set; }
        SensitiveString CertificateData { get; set; }
        string Thumbprint { get; set; }

        void ChangeX509Certificate(X509Certificate2 certificate);
    }
}
