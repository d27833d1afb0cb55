/*
 * Turns a stored certificate configuration into an X509Certificate2, either by writing it into a
 * key store or by decoding it in memory. Both public methods require CertificateData to be set and
 * pass the thumbprint and data to CertificateEncoder. They then run the shared thumbprint check,
 * so a certificate is returned only when its thumbprint matches the configured one.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Shared.Security.Certificates;
using Serilog;

namespace Octopus.Core.Model.Configuration;

public static class CertificateConfigurationExtensionMethods
{
    public static X509Certificate2 WriteX509CertificateToKeyStore(this ICertificateConfiguration certificateConfiguration, ILogger logger)
    {
        if (certificateConfiguration.CertificateData == null)
            throw new InvalidOperationException("Certificate data is null");

        var result = CertificateEncoder.WriteCertificateToStore(certificateConfiguration.Thumbprint, certificateConfiguration.CertificateData.Value, null, logger);

        // The check follows the write call, so a mismatch throws only after that call has
        // returned.
        certificateConfiguration.ValidateThumbprint(result);

        return result;
    }

    public static X509Certificate2 AsX509Certificate(this ICertificateConfiguration certificateConfiguration, ILogger logger)
    {
        if (certificateConfiguration.CertificateData == null)
            throw new InvalidOperationException("Certificate data is null");

        var result = CertificateEncoder.FromBase64String(certificateConfiguration.Thumbprint, certificateConfiguration.CertificateData.Value, logger);

        certificateConfiguration.ValidateThumbprint(result);

        return result;
    }

    static void ValidateThumbprint(this ICertificateConfiguration certificateConfiguration, X509Certificate2? result)
    {
        // A null result gives a null thumbprint here, so it throws unless the configured
        // thumbprint is also null; string != is ordinal, so thumbprints that differ only in letter
        // case also throw.
        if (result?.Thumbprint != certificateConfiguration.Thumbprint)
            throw new InvalidOperationException($"The certificate returned from the importer has thumbprint {result?.Thumbprint} while the requested thumbprint was {certificateConfiguration.Thumbprint}");
    }
}
